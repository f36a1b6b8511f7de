/*
 * Plans where a squad of actors enters, where the viewpoint falls and where a thrown canister
 * comes to rest, then animates the squad each frame. PlanDown calls PlanFall to collect candidate
 * lying spots in _lies, then tries them with UseLie and PlanMen until the lead's mark in _marks
 * can be seen from _lieEye. Go later runs each man to his mark along WayTo, and ActMen poses the
 * men, their guns and their lights. Route and Leg are the shared path test used by Stack, LeadWay,
 * WayTo and PlanMen. Flash sets _flashAt, which switches ActMen from carrying to aiming at
 * _lieEye, and Throw loads a pose track that ActMen plays for the lead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryTrap
    {
        /// <summary>
        /// Sends man i to a slot in a two-file column behind _through, entering via the point
        /// CheckFor inside the door, holding 3 at every waypoint and facing _through at the end.
        /// Row depth is 0.7 + 0.55 * ((i - 1) / 2) with integer division, so i = 1 and 2 stand 0.7
        /// back and i = 3 stands 1.25 back; even i step -0.75 sideways, odd i step CheckPace.
        /// </summary>
        private void Stack(int i)
        {
            // The column is laid out around _through, so nothing happens when Via is false or
            // there is no actor at i.
            if (i >= _men.Count || _men[i] == null || !Via) return;
            Vector3 side = Vector3.Cross(Vector3.up, _forward);
            Vector3 to = _through - _forward * (0.7f + 0.55f * ((i - 1) / 2))
                       + side * (i % 2 == 0 ? -0.75f : CheckPace);
            List<Vector3> way = new List<Vector3> { DoorAt + DoorInward * CheckFor };
            way.AddRange(Route(DoorAt + DoorInward * CheckFor, to));
            List<float> holds = new List<float>(way.Count);
            for (int k = 0; k < way.Count; k++) holds.Add(3f);
            Vector3 fwd = _through - to;
            fwd.y = 0f;
            // The facing is null when the slot is within 0.01 of _through horizontally (squared
            // length 1e-4), which avoids Atan2 of a near-zero vector.
            _men[i].WalkTimed(way, holds, fwd.sqrMagnitude > 1e-4f
                ? (float?)(Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg) : null, 3f);
        }
        /// <summary>
        /// The lead's path: with Via he steps in past the door, routes to _through and then goes
        /// straight to _throwFrom; without Via he goes straight to _throwFrom.
        /// </summary>
        private List<Vector3> LeadWay()
        {
            List<Vector3> way = new List<Vector3>(4);
            if (Via)
            {
                Vector3 din = DoorAt + DoorInward * CheckFor;
                way.Add(din);
                way.AddRange(Route(din, _through));
                way.Add(_throwFrom);
            }
            else way.Add(_throwFrom);
            return way;
        }
        /// <summary>
        /// Builds man i's path to _marks[i]. The door point is added only when 'from' is less than
        /// 0.2 inside along DoorInward, and _through only when Via holds and the current point is
        /// not yet 0.3 past it along _forward; a man already inside and past _through gets just
        /// Route to his mark.
        /// </summary>
        private List<Vector3> WayTo(int i, Vector3 from)
        {
            List<Vector3> way = new List<Vector3>(6);
            Vector3 a = from;
            if (Vector3.Dot(from - DoorAt, DoorInward) < 0.2f)
            {
                a = DoorAt + DoorInward * CheckFor;
                way.Add(a);
            }
            if (Via && Vector3.Dot(a - _through, _forward) < 0.3f)
            {
                way.AddRange(Route(a, _through));
                a = _through;
            }
            way.AddRange(Route(a, _marks[i]));
            return way;
        }
        /// <summary>
        /// Sums Flat of each leg from 'from' through every point of way; an empty list gives 0. Go
        /// turns this length into a running speed.
        /// </summary>
        private static float PathLength(Vector3 from, List<Vector3> way)
        {
            float s = 0f;
            Vector3 a = from;
            foreach (Vector3 p in way) { s += Flat(p - a); a = p; }
            return s;
        }
        /// <summary>
        /// Picks where the canister rests and lands. It tries 9 bearings around toGap, straight
        /// ahead first and then widening on alternate sides, each at 3 lengths, and takes the first
        /// spot whose floor is within 0.3 of _feet.y, that has room at Slow height and that _eye0
        /// can see. ahead is min(1.3, 0.55 * gapDist), so gapDist 2 gives lengths 1.1, 0.77 and
        /// 1.375.
        /// </summary>
        private void PlanCanister(Vector3 toGap, float gapDist)
        {
            float ahead = Mathf.Min(1.3f, gapDist * 0.55f);
            float[] spreads = { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f };
            float[] lens = { ahead, ahead * 0.7f, ahead * 1.25f };
            foreach (float sp in spreads)
            {
                foreach (float len in lens)
                {
                    Vector3 d = Quaternion.AngleAxis(sp, Vector3.up) * toGap;
                    Vector3 c = _feet + d * len;
                    c.y = FloorUnder(c + Vector3.up * 1.5f, _feet.y, 3f);
                    if (Mathf.Abs(c.y - _feet.y) > 0.3f) continue;
                    if (!Clear(c + Vector3.up * Slow, 0.2f) ||
                        Blocked(_eye0, c + Vector3.up * 0.1f)) continue;
                    // The landing point lies 0.3 further along the chosen bearing from the rest
                    // point, which sits 0.05 above the floor.
                    _canRest = c + Vector3.up * 0.05f;
                    _canLand = _canRest + d * 0.3f;
                    return;
                }
            }
            // When no candidate passes, the straight-ahead spot at length ahead is used with no
            // floor, room or sight check.
            _canRest = _feet + toGap * ahead + Vector3.up * 0.05f;
            _canLand = _canRest + toGap * 0.3f;
        }
        /// <summary>
        /// Returns the _motor character's eye point: the head bone moved 0.07 along his flattened
        /// facing and 0.04 up, or 1.62 above his position (or _origin without a motor) when no rig
        /// head is found. The facing falls back to _forward when there is no motor or his forward
        /// is nearly vertical.
        /// </summary>
        private Vector3 HisEye()
        {
            SwingProceduralRig rig = _motor != null ? _motor.GetComponentInChildren<SwingProceduralRig>() : null;
            Vector3 f = _motor != null ? _motor.transform.forward : _forward;
            f.y = 0f;
            f = f.sqrMagnitude > 1e-4f ? f.normalized : _forward;
            if (rig != null && rig.BoneHead != null) return rig.BoneHead.position + f * 0.07f + Vector3.up * 0.04f;
            return (_motor != null ? _motor.transform.position : _origin) + Vector3.up * 1.62f;
        }
        /// <summary>
        /// Collects candidate lying spots in _lies around the point below _eye0, in 8 directions
        /// (both sides, ahead, behind and the 4 diagonals) on rings that grow outward, so _lies
        /// runs nearest ring first. _high is set when _feet is more than 0.35 above _origin.y +
        /// 0.02; the rings then span 1 to 3.2 instead of 0.55 to 1.1.
        /// </summary>
        private void PlanFall(Vector3 toGap)
        {
            _eyeF = _eye0; _fF = toGap;
            _yawF = Mathf.Atan2(toGap.x, toGap.z) * Mathf.Rad2Deg;
            Vector3 side = Vector3.Cross(Vector3.up, toGap);
            float whiteFloor = _origin.y + 0.02f;
            _high = _feet.y > whiteFloor + 0.35f;
            _lies.Clear();
            Vector3 L = new Vector3(_eye0.x, 0f, _eye0.z);
            Vector3[] dirs = { side, -side, toGap, -toGap,
                (side + toGap).normalized, (-side + toGap).normalized,
                (side - toGap).normalized, (-side - toGap).normalized };
            float[] rings = _high ? new float[] { 1f, 1.5f, 2f, 2.6f, 3.2f } : new float[] { 0.55f, 0.8f, 1.1f };
            foreach (float dist in rings)
                foreach (Vector3 d in dirs)
                {
                    Vector3 at = L + d * dist;
                    // Only spots on the lower floor, within 0.3 of whiteFloor, are kept; the probe
                    // starts FastMost above _feet.
                    float fy = FloorUnder(new Vector3(at.x, _feet.y + FastMost, at.z), whiteFloor, H + 1f);
                    if (Mathf.Abs(fy - whiteFloor) > 0.3f) continue;
                    float lift = 0.3f;
                    Vector3 e = new Vector3(at.x, fy + lift, at.z);
                    // A lying eye 0.3 above the floor needs room both at the spot and FastMost
                    // further along toGap, and must not be inside dressing.
                    if (!Clear(e, 0.26f) || !Clear(e + toGap * FastMost, 0.26f)) continue;
                    if (InDressing(e, 0.3f)) continue;
                    Vector3 edge = new Vector3(at.x, _feet.y + 0.95f, at.z);
                    // From a high spot the fall must follow two unblocked lines: from 0.95 above
                    // _feet at the start to the edge point above the spot, then from that edge
                    // down to the lying eye.
                    if (_high && (Blocked(new Vector3(_eye0.x, _feet.y + 0.95f, _eye0.z), edge) ||
                                  Blocked(edge, e))) continue;
                    // sign is +1 when the direction leans toward side or is square ahead or
                    // behind, else -1; UseLie copies it into _side.
                    float sgn = Vector3.Dot(d, side) >= 0f ? 1f : -1f;
                    _lies.Add(new Lie { at = new Vector3(at.x, 0f, at.z), side = side * sgn, edge = edge, sign = sgn, floor = fy });
                }
            // With no valid spot, a fallback 0.55 to the side and 0.05 back is added unchecked, so
            // _lies[0] always exists for UseLie.
            if (_lies.Count == 0)
            {
                Vector3 at = L - _fF * 0.05f + side * 0.55f;
                float fy = FloorUnder(new Vector3(at.x, _feet.y + FastMost, at.z), _feet.y, 2.5f);
                _lies.Add(new Lie { at = at, side = side, edge = new Vector3(at.x, _feet.y + 0.95f, at.z), sign = 1f, floor = fy });
            }
            UseLie(_lies[0]);
        }
        /// <summary>
        /// Makes lie l current by copying its sign, side, floor and edge, and puts _lieEye 0.2
        /// above its floor at its horizontal position.
        /// </summary>
        private void UseLie(Lie l)
        {
            _side = l.sign;
            _sF = l.side;
            _floorF = l.floor;
            _fallEdge = l.edge;
            _lieEye = new Vector3(l.at.x, l.floor + 0.2f, l.at.z);
        }
        /// <summary>
        /// Tries the lying spots in order until PlanMen finds a lead mark visible from that spot.
        /// If none works, it falls back to _lies[0] and plans the marks without the sight rule.
        /// _yawLie then faces the lead's mark, or keeps _yawF when the mark is within about 0.03 of
        /// _lieEye horizontally.
        /// </summary>
        private void PlanDown(Vector3 toGap)
        {
            PlanFall(toGap);
            bool shown = false;
            foreach (Lie l in _lies)
            {
                UseLie(l);
                if (PlanMen(toGap, true)) { shown = true; break; }
            }
            if (!shown) { UseLie(_lies[0]); PlanMen(toGap, false); }
            Vector3 d = _marks[0] - _lieEye;
            d.y = 0f;
            _yawLie = d.sqrMagnitude > 0.001f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : _yawF;
            Log("down at " + Local(_lieEye).ToString("F1") + (_high ? " (off the wreckage)" : "")
                + ", the lead " + (shown ? "in sight" : "NOT in sight") + " at " + Local(_marks[0]).ToString("F1"));
        }
        /// <summary>
        /// Fills _marks for 4 men around the point below _lieEye on the _origin.y floor. Man k
        /// starts at bearing sides[k] from toGap at radius kinks[k] + off, never less than
        /// CheckFor. Passes 0 and 1 try angles up to ±36 and offsets 0 and -0.3; passes 2 and 3
        /// widen to ±90 and offsets up to 1. Even passes also reject marks whose leg from stepIn
        /// fails Leg, so each odd pass retries without that rule.
        /// </summary>
        private bool PlanMen(Vector3 toGap, bool sight)
        {
            bool ok = false;
            float lieFloor = _origin.y;
            float[] sides = { 0f, 55f, -55f, 135f };
            float[] kinks = { FadeReal, 2.1f, 2.1f, 2.3f };
            Vector3 L = new Vector3(_lieEye.x, lieFloor, _lieEye.z);
            Vector3 stepIn = Via ? _through + _forward * FastMost : DoorAt + DoorInward * CheckFor;
            float[] angs = { 0f, 18f, -18f, 36f, -36f };
            float[] angs2 = { 0f, 18f, -18f, 36f, -36f, 60f, -60f, 90f, -90f };
            float[] offs = { 0f, -0.3f };
            float[] offs2 = { 0f, 0.5f, -0.3f, 1f };
            for (int k = 0; k < 4; k++)
            {
                Vector3 mark = Vector3.zero;
                bool done = false;
                for (int pass = 0; pass < 4 && !done; pass++)
                    foreach (float sd in (pass < 2 ? angs : angs2))
                    {
                        foreach (float off in (pass < 2 ? offs : offs2))
                        {
                            Vector3 d = Quaternion.AngleAxis(sides[k] + sd, Vector3.up) * toGap;
                            Vector3 at = L + d * Mathf.Max(CheckFor, kinks[k] + off);
                            float fy = FloorUnder(new Vector3(at.x, lieFloor + 2.2f, at.z), lieFloor, 3f);
                            if (Mathf.Abs(fy - lieFloor) > 0.3f) continue;
                            at.y = fy;
                            if (!Clear(at + Vector3.up * CheckFor, 0.3f) ||
                                !Clear(at + Vector3.up * 0.35f, Slow)) continue;
                            if (pass % 2 == 0 && Leg(stepIn, at)) continue;
                            bool crowded = false;
                            for (int j = 0; j < k; j++)
                                if (Flat(_marks[j] - at) < CheckPace) { crowded = true; break; }
                            if (crowded) continue;
                            // Only the lead's mark must be visible from _lieEye, tested at 1 above
                            // the floor, and only when sight is asked.
                            if (k == 0 && sight && Blocked(_lieEye, at + Vector3.up * 1f)) continue;
                            mark = at; done = true; break;
                        }
                        if (done) break;
                    }
                // A man with no passing spot stands on the door's inward line at 1.2 + k *
                // FastMost, so later fallbacks stand deeper.
                _marks[k] = done ? mark : DoorAt + DoorInward * (1.2f + k * FastMost);
                // With sight on, a failed lead ends the plan at once and returns false, leaving
                // marks 1 to 3 as they were, so PlanDown can try the next lie.
                if (k == 0) { ok = done; if (sight && !done) return false; }
            }
            return ok;
        }
        /// <summary>
        /// Pads a path length by a fixed 0.3 before Go turns it into a speed.
        /// </summary>
        private static float RunLen(float len) => len + 0.30000004f;
        /// <summary>
        /// Caches the cut's time in _filmT, so without a _cut the last known time is returned.
        /// </summary>
        private float FilmNow()
        {
            if (_cut != null) _filmT = _cut.Now;
            return _filmT;
        }
        /// <summary>
        /// Starts man i running from his feet along WayTo so that he reaches his mark at film time
        /// Fr(arriveReal). Speed is the padded length over the time left minus 0.3 (at least 0.3),
        /// clamped to 2.4..RunMost; for example, a 5.7 path padded to 6.0 with 2.0 of time left
        /// runs at 3.0.
        /// </summary>
        private void Go(int i, float arriveReal)
        {
            if (i >= _men.Count || _men[i] == null || _cut == null) return;
            SwingActor m = _men[i];
            ShowMan(i, true);
            if (i < _acts.Count) _acts[i].on = true;
            List<Vector3> way = WayTo(i, m.Feet);
            float arrive = FilmNow();
            float speed = Mathf.Clamp(RunLen(PathLength(m.Feet, way)) / Mathf.Max(0.3f, Fr(arriveReal) - arrive - 0.3f), 2.4f, RunMost);
            List<(float, Vector3)> pos = new List<(float, Vector3)>(way.Count + 2);
            float t = arrive;
            Vector3 a = m.Feet;
            pos.Add((t, a));
            for (int j = 0; j < way.Count; j++)
            {
                Vector3 b = way[j];
                float f = Flat(b - a);
                // Legs shorter than 0.02 add no key, which avoids two keys at almost the same
                // time.
                if (f < 0.02f) continue;
                // A final leg longer than 1 is split: full speed until CheckFor short of the mark,
                // then the last CheckFor at speed * CheckPace. A shorter final leg runs wholly at
                // that slower pace.
                if (j == way.Count - 1 && f > 1f)
                {
                    Vector3 d = b - a;
                    d.y = 0f;
                    t += (f - CheckFor) / speed;
                    pos.Add((t, b - d.normalized * CheckFor));
                    t += CheckFor / (speed * CheckPace);
                    pos.Add((t, b));
                }
                else
                {
                    t += f / (j == way.Count - 1 ? speed * CheckPace : speed);
                    pos.Add((t, b));
                }
                a = b;
            }
            // The man ends facing _lieEye; the facing is null when his mark is within 0.01 of it.
            Vector3 pre = _lieEye - _marks[i];
            pre.y = 0f;
            m.Follow(FilmNow, pos, pre.sqrMagnitude > 1e-4f ? (float?)(Mathf.Atan2(pre.x, pre.z) * Mathf.Rad2Deg) : null, false, true);
            // ActMen reads runTo and counts the man as set from 0.15 before this time.
            if (i < _acts.Count) _acts[i].runTo = t + 0.3f;
            m.LookAt(() => _lieEye, 0f, 200f);
        }
        /// <summary>
        /// Loads the lead's throw as a pose track built from his current pose: hands low, wind-up
        /// with the right hand back, peak, forward at ThrowRelease, release and recovery. Clearing
        /// hold and holdTo lets ActMen blend the gun toward its carry place and the body toward the
        /// track; once moveT passes 0.64, ActMen raises holdTo again and the track fades out.
        /// </summary>
        private void Throw()
        {
            if (_acts.Count == 0 || _acts[0].a == null) return;
            Act lead = _acts[0];
            SwingStoreFire.Pose knelt = SwingPoseTrack.Capture(lead.a, 0f, 0f);
            SwingStoreFire.Pose from = knelt;
            from.handL = new Vector3(-0.2f, 1.0f, 0.14f);
            from.handR = new Vector3(0.2f, 1.04f, 0.2f);
            SwingStoreFire.Pose wind = knelt;
            wind.torsoRot = knelt.torsoRot + new Vector3(-4f, 24f, 0f);
            wind.torso = knelt.torso + new Vector3(0.02f, -0.02f, -0.05f);
            wind.spine = -3f;
            wind.handR = new Vector3(0.34f, FadeReal, -0.26f);
            wind.elbowPoleR = new Vector3(1f, 0.1f, -0.7f);
            wind.handL = new Vector3(-0.1f, 1.38f, 0.45f);
            wind.elbowPoleL = new Vector3(-0.8f, -0.6f, 0f);
            SwingStoreFire.Pose peak = wind;
            peak.handR = new Vector3(0.36f, 1.64f, -0.32f);
            peak.torsoRot = knelt.torsoRot + new Vector3(-6f, 28f, 0f);
            SwingStoreFire.Pose fwd = knelt;
            fwd.torsoRot = knelt.torsoRot + new Vector3(8f, -16f, 0f);
            fwd.torso = knelt.torso + new Vector3(-0.01f, -0.03f, 0.07f);
            fwd.spine = 8f;
            fwd.handR = new Vector3(0.16f, 1.58f, 0.62f);
            fwd.elbowPoleR = new Vector3(1f, -0.4f, -0.3f);
            fwd.handL = new Vector3(-0.24f, 1.08f, 0.16f);
            fwd.elbowPoleL = new Vector3(-0.8f, -0.6f, -0.2f);
            SwingStoreFire.Pose rel = fwd;
            rel.torsoRot = knelt.torsoRot + new Vector3(12f, -24f, 0f);
            rel.spine = 12f;
            rel.torso = knelt.torso + new Vector3(-0.02f, -0.05f, 0.09f);
            rel.handR = new Vector3(-0.06f, 1.1f, 0.5f);
            rel.elbowPoleR = new Vector3(0.8f, -1f, 0f);
            SwingStoreFire.Pose rec = knelt;
            rec.torso = knelt.torso + new Vector3(0f, -0.04f, 0.02f);
            rec.torsoRot = knelt.torsoRot + new Vector3(4f, -4f, 0f);
            rec.spine = 4f;
            lead.move = new SwingPoseTrack().Key(0f, in from, false)
                .Key(0.1f, in knelt, false).Key(0.24f, in wind, false)
                .Key(0.32f, in peak, false).Key(ThrowRelease, in fwd, false)
                .Key(0.62f, in rel, false).Key(1.05f, in rec, true);
            lead.moveT = 0f;
            lead.hold = 0f;
            lead.holdTo = 0f;
            Log("the lead's throw: the wind-up");
        }
        /// <summary>
        /// Poses every active, standing man who has a built rig and a gun. Before Flash the aim
        /// point is at chest height over _feet; after it he raises the gun toward a point just
        /// below _lieEye. Both hands stay pinned to the gun grips. It also drives each man's torch,
        /// the lead's held canister and the _bounce light, which points from the aim point toward
        /// the weighted average chest of the men aiming.
        /// </summary>
        private void ActMen(float dt)
        {
            float now = Time.time;
            bool flashed = _flashAt >= 0f;
            Vector3 him = flashed ? _lieEye : _feet + Vector3.up * 1.45f;
            Vector3 point = flashed ? _lieEye - _fF * 0.5f - Vector3.up * 0.1f : _feet + Vector3.up * 1.1f;
            float weight = 0f;
            Vector3 acc = Vector3.zero;
            for (int i = 0; i < _acts.Count; i++)
            {
                Act m = _acts[i];
                SwingActor a = m.a;
                if (!m.on || a == null || a.Down || a.Rig == null || !a.Rig.RigBuilt ||
                    m.gun == null || m.gun.root == null) continue;
                Transform body = a.Rig.transform;
                Transform upper = a.Rig.BoneUpperBody;
                Transform sR = a.Rig.BoneShoulderR;
                if (upper == null || sR == null) continue;
                if (!m.gun.root.gameObject.activeSelf) m.gun.root.gameObject.SetActive(true);
                SwingStoreFire.Pose look = SwingPoseTrack.Capture(a, 0f, 0f);
                Vector3 fwd = body.forward, right = body.right;
                // A man is set from 0.15 before his runTo film time, or once Arrived when Go never
                // gave him a runTo (runTo below 0).
                bool set = m.runTo >= 0f ? FilmNow() >= m.runTo - 0.15f : a.Arrived;
                m.still = Mathf.MoveTowards(m.still, set ? 1f : 0f, dt * 2.2f);
                float ease = Smooth(m.still);
                // up rests at 0.3 and rises to 1, at 2.4 per second, only once the man is set and
                // the flash has happened.
                m.up = Mathf.MoveTowards(m.up, set && flashed ? 1f : 0.3f, dt * 2.4f);
                // After the flash, cover maps up from 0.3..1 onto 0..1, so up 0.65 gives
                // Smooth(0.5). Before the flash it stays 1, keeping the torch at 1.5.
                float cover = flashed ? Smooth((m.up - 0.3f) / 0.7f) : 1f;
                if (i < _torches.Count && _torches[i] != null) _torches[i].intensity = 1.5f * cover;
                if (flashed && cover > 0.01f) { weight += cover; acc += a.Chest * cover; }
                // Reaching 0.64 on a playing throw track sets holdTo to 1, so hold climbs over
                // 0.38 and the gun moves from its carry place back to rP.
                if (m.move != null) { m.moveT += dt; if (m.moveT >= 0.64f) m.holdTo = 1f; }
                m.hold = Mathf.MoveTowards(m.hold, m.holdTo, dt / 0.38f);
                float rr = Smooth(m.hold);
                // The aim point wanders by up to 0.04 on two axes through Perlin noise seeded per
                // man, so the men do not aim in lockstep.
                Vector3 to = point + new Vector3(Mathf.PerlinNoise(now * 0.7f, m.seed) - 0.5f,
                    Mathf.PerlinNoise(m.seed, now * FastMost) - 0.5f, 0f) * 0.08f - sR.position;
                to = to.sqrMagnitude > 1e-4f ? to.normalized : fwd;
                Vector3 carryDir = new Vector3(to.x, 0f, to.z);
                carryDir = carryDir.sqrMagnitude > 1e-4f ? carryDir.normalized : fwd;
                bool rifle = m.gun.IsRifle;
                // aimDir blends from a lowered carry direction toward the target by Smooth(up).
                // The carry direction is pitched by the rifle stance's CarryDir angle, or by 40
                // for other guns.
                Vector3 aimDir = Vector3.Slerp(Quaternion.AngleAxis(rifle
                        ? Mathf.Atan2(-SwingGunStance.CarryDir.y, SwingGunStance.CarryDir.z) * Mathf.Rad2Deg : 40f,
                    Vector3.Cross(Vector3.up, carryDir)) * carryDir, to, Smooth(m.up));
                Quaternion tm = Quaternion.LookRotation(aimDir, Vector3.up);
                Vector3 rP = rifle
                    ? sR.position + aimDir * 0.22f - Vector3.up * 0.12f - right * 0.02f
                    : sR.position + aimDir * (ThrowRelease + 0.1f * m.up) - right * 0.12f - Vector3.up * 0.06f;
                Vector3 cP = rifle
                    ? upper.position + fwd * 0.2f + right * 0.1f - Vector3.up * 0.28f
                    : a.Feet + Vector3.up * 0.95f + right * 0.21f + fwd * 0.02f;
                Quaternion cA = rifle
                    ? Quaternion.LookRotation((-right * 0.35f - Vector3.up * CheckFor + fwd * 0.12f).normalized, fwd)
                    : Quaternion.LookRotation(-Vector3.up, fwd);
                // The gun root is placed so that its rear grip meets cP under rotation cA, then
                // blended by rr toward where the rear grip meets rP along aimDir.
                Vector3 p = cP - cA * m.gun.Metres(m.gun.RearGripLocal);
                m.gun.root.SetPositionAndRotation(Vector3.Lerp(p, rP - tm * m.gun.Metres(m.gun.RearGripLocal), rr), Quaternion.Slerp(cA, tm, rr));
                Vector3 wR = m.gun.RearGripWorld;
                Vector3 wL = rifle ? m.gun.ForeGripWorld
                    : wR - right * 0.045f - Vector3.up * 0.03f - aimDir * 0.02f;
                SwingStoreFire.Pose q = look;
                // The hands are set in body space from the gun's grip points; a non-rifle's left
                // hand sits just beside the rear grip.
                q.handR = body.InverseTransformPoint(wR);
                q.handL = body.InverseTransformPoint(wL);
                float up = Smooth(m.up);
                q.elbowPoleR = Vector3.Lerp(SwingGunStance.PoleCarryR, SwingGunStance.PoleAimR, up);
                q.elbowPoleL = rifle ? Vector3.Lerp(SwingGunStance.PoleCarryL, SwingGunStance.PoleAimL, up)
                    : new Vector3(-0.7f, -0.8f, -0.2f);
                q.spine = 4f + 3f * ease;
                // While a throw plays, its torso, spine, hands and elbow poles override the gun
                // pose with weight 1 - rr. The track is dropped once it has ended and hold is
                // full.
                if (m.move != null)
                {
                    SwingStoreFire.Pose th = m.move.At(m.moveT);
                    float wd = 1f - rr;
                    q.torso = Vector3.Lerp(q.torso, th.torso, wd);
                    q.torsoRot = Vector3.Lerp(q.torsoRot, th.torsoRot, wd);
                    q.spine = Mathf.Lerp(q.spine, th.spine, wd);
                    q.handR = Vector3.Lerp(q.handR, th.handR, wd);
                    q.handL = Vector3.Lerp(q.handL, th.handL, wd);
                    q.elbowPoleR = Vector3.Lerp(q.elbowPoleR, th.elbowPoleR, wd);
                    q.elbowPoleL = Vector3.Lerp(q.elbowPoleL, th.elbowPoleL, wd);
                    if (m.moveT >= m.move.Length && m.hold >= 1f) m.move = null;
                }
                Vector3 lk = _lieEye - a.Head;
                // gaze is the angle below horizontal to _lieEye beyond 30, capped at 14, so a look
                // 40 down gives 10; it deepens the crouch and the forward tilt.
                float gaze = Mathf.Clamp((flashed
                    ? Mathf.Atan2(-lk.y, Mathf.Max(0.3f, Flat(lk))) * Mathf.Rad2Deg : 0f) - 30f, 0f, 14f);
                q.torso += new Vector3(0.022f * Mathf.Sin(now * 0.55f + m.seed),
                    -0.055f - gaze * 0.0025f, 0.015f + gaze * 0.004f) * ease;
                q.torsoRot += new Vector3(3f + gaze, 0f, FadeReal * Mathf.Sin(now * 0.55f + m.seed + FastMost)) * ease;
                m.pup.lookF = () => him;
                m.pup.Enter(q, Slow);
                m.pup.Apply(dt, now);
                // The lead's canister follows his right wrist while _canHeld is set.
                if (i == 0 && _canHeld && _can != null && a.Rig.BoneWristR != null)
                {
                    Transform wrist = a.Rig.BoneWristR;
                    _can.SetPositionAndRotation(wrist.position + wrist.up * -0.07f + fwd * 0.02f, wrist.rotation);
                }
            }
            if (_bounce != null)
            {
                // After the flash, the bounce light sits Slow above the aim point and aims at the
                // cover-weighted average chest; its intensity reaches 1.1 at a total weight of 2.
                bool hot = flashed && weight > 0.01f;
                _bounce.enabled = hot;
                if (hot)
                {
                    Vector3 mouth = point + Vector3.up * Slow;
                    Vector3 dir = acc / weight - mouth;
                    _bounce.transform.SetPositionAndRotation(mouth, Quaternion.LookRotation(dir.sqrMagnitude > 1e-4f ? dir : Vector3.up, Vector3.up));
                    _bounce.intensity = Mathf.Lerp(0f, 1.1f, Mathf.Clamp01(weight / 2f));
                }
            }
        }
        /// <summary>
        /// Returns the path from 'from' to 'to': just 'to' when Leg passes. Otherwise it adds one
        /// detour point beside the midpoint, at ±1.5, ±3 or ±4.5 across the line, taking the first
        /// whose two legs both pass. If none passes, the straight 'to' is returned anyway.
        /// </summary>
        private List<Vector3> Route(Vector3 from, Vector3 to)
        {
            List<Vector3> w = new List<Vector3>(3);
            if (!Leg(from, to)) { w.Add(to); return w; }
            Vector3 mid = (from + to) * 0.5f;
            Vector3 d = to - from; d.y = 0f;
            Vector3 s = Vector3.Cross(Vector3.up, d.sqrMagnitude > 1e-4f ? d.normalized : _forward);
            float[] offs = { 1.5f, -1.5f, 3f, -3f, 4.5f, -4.5f };
            foreach (float o in offs)
            {
                Vector3 v = mid + s * o;
                v.y = to.y;
                if (!Leg(from, v) && !Leg(v, to)) { w.Add(v); break; }
            }
            w.Add(to);
            return w;
        }
        private bool Leg(Vector3 a, Vector3 b)
        {
            if (Blocked(a + Vector3.up * 0.5f, b + Vector3.up * 0.5f)) return true;
            Vector3 c, ex;
            if (!_officeLaid || !SwingStoryWarehouse.Trapdoor(out c, out ex)) return false;
            Vector3 d = b - a; d.y = 0f;
            Vector3 w = c - a; w.y = 0f;
            float t = d.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector3.Dot(w, d) / d.sqrMagnitude) : 0f;
            return Flat(w - d * t) < Mathf.Max(ex.x, ex.z) * 0.5f + FastMost;
        }
        /// <summary>
        /// Sets off the flash at the canister, or at _canRest without one. It stamps _flashAt in
        /// unscaled time, which ignores Time.timeScale, and that switches ActMen into aiming. It
        /// then slows the cut by Slow, plays the crack, scene sounds and ringing, lights
        /// _flashLight at 30 and runs the knock, smoke, rumble and Eyes steps.
        /// </summary>
        private void Flash()
        {
            _flashAt = Time.unscaledTime;
            if (_cut != null) _cut.Speed(Slow);
            Vector3 o = _can != null ? _can.position : _canRest;
            EnsureEarSources();
            AudioClip crack = SwingSfx.Clip("boom_crack");
            if (crack != null && _bang != null)
                _bang.PlayOneShot(crack, Mathf.Clamp01(SwingSfx.LevelOf("boom_crack") * 2.2f));
            SwingSfx.Scene("boom_sub", o, 1.4f, 14f, 22000f);
            SwingSfx.Scene("lamp_burst", o, 1.2f, 6f, 22000f);
            AudioClip ring = SwingSfx.Clip("ear_ring");
            if (ring != null && _ring != null)
            {
                _ring.clip = ring;
                // The ring plays from its start at volume 0, with _ringTo set to RingDb(-6) and
                // _ringRate set to 6.
                _ring.volume = 0f;
                _ring.time = 0f;
                _ring.Play();
                _ringTo = RingDb(-6f);
                _ringRate = 6f;
            }
            if (_flashLight != null)
            {
                _flashLight.transform.position = o + Vector3.up * 0.35f;
                _flashLight.enabled = true;
                _flashLight.intensity = 30f;
            }
            FloodKnocked();
            Puffs(_smoke, o + Vector3.up * Slow, 14, 1.4f, 1.7f,
                new Color(0.38f, 0.38f, 0.4f, 0.2f), 40f);
            SwingRumble.Pulse(CheckFor, 1f, 0.5f, 0f, 0f);
            Eyes();
            Log("FLASH: slow, muffled, ringing; down");
        }
    }
}
