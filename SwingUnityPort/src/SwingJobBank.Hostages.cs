using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBank : MonoBehaviour
    {
        // ---------------------------------------------------------------- life

        private void CrewIn()
        {
            for (int p = 0; p < _crew.Count; p++)
            {
                SwingActor man = _crew[p];
                if (man == null || man.Down) continue;
                Vector3 post = SwingJobBankSet.PostMarks[CrewPosts[p]];
                On(man, W(post), SwingJobBankSet.Yaw(SwingJobBankSet.PeopleMarks[CrewHolds[p]] - post));
                Person held = _people[CrewHolds[p]];
                man.AimAt(() => held.a != null ? held.a.Body : W(post), 0.3f);   // the post's man always has eyes on his hostage
            }
        }

        /// <summary>
        /// The crew leave: each walks out through the box room to the back, and on to the armoured car when there
        /// is one; a car already parked at home opens its doors for them.
        /// </summary>
        private void CrewOut()
        {
            for (int p = 0; p < _crew.Count; p++)
            {
                SwingActor man = _crew[p];
                if (man == null || man.Down) continue;
                man.AimAt(null, 0.3f);
                Vector3 home = SwingJobBankSet.Local(man.Feet);
                var legs = new List<Vector3>(7);
                // Only men who start west of the middle take this first leg.
                if (home.x < 0f) legs.Add(W(V(-4f, 0f, 8.4f)));
                legs.Add(W(V(8.8f, 0f, 8.6f)));
                legs.Add(W(V(12.3f, 0f, 9.4f)));
                legs.Add(W(V(10.2f, 0f, 14f)));
                legs.Add(W(V(9f, 0f, ThreatAfter)));
                legs.Add(W(V(9f, 0f, 19.3f)));
                legs.Add(W(V(16.4f, 0f, 19.3f)));
                legs.Add(W(V(18.75f, 0f, 27f)));
                legs.Add(W(SwingJobBankSet.BackMark));
                // Each man has his own standing point, 1.3 apart, so they do not all crowd onto
                // one spot.
                legs.Add(W(V(ReinforceMost + p * 1.3f, 0f, 26f)));

                // out to the armoured car, two abreast behind it
                if (_truck != null)
                {
                    legs.Add(W(V(40.8f, 0f, 15.4f)));
                    // The crew line up two abreast, left for even p and right for odd. Each pair
                    // stands 0.7 further back: p = 3 stands at +0.45, -4.30 - 0.7.
                    legs.Add(W(TruckHomeMark + V((p & 1) == 0 ? -0.45f : 0.45f,
                                              0f, -4.3023667f - p / 2 * 0.7f)));
                }
                man.Walk(legs, 3.2f, null);
            }
            // A car already parked opens its doors straight away, because StepCrewBoard will not
            // open them.
            if (TruckAtHome && !_truck.driven) _truck.SetDoors(1.32f, 1.32f);
        }

        // ---------------------------------------------------------------- the armoured car

        /// <summary>
        /// Once the armoured car stands at home, every crewman who has walked up to its back climbs in; when the
        /// last one is in, the doors shut.
        /// </summary>
        private void StepCrewBoard()
        {
            // Boarding takes place only for the crew side, and only while the car is parked at
            // home and nobody has driven it.
            if (_hero || _truck == null || _truck.root == null || !TruckAtHome || _truck.driven) return;
            Vector3 enter = _truck.root.TransformPoint(0f, 0f, -4.3023667f);   // the last man walks the ramp
            bool in_ = true;
            foreach (SwingActor man in _crew)
            {
                if (man == null || man.Down || man.ghost) continue;
                // One crewman still on his way keeps the doors open. The others who have arrived
                // still climb in.
                if (!man.Arrived || Flat(man.Feet - enter) > HitGap) { in_ = false; continue; }
                Off(man);
                SwingSfx.Scene("van_doors", enter + Vector3.up * AtTheBox, 0.7f, 8f, 22000f);
                Log("one of his crew into the back of the armoured car");
            }
            // The doors shut once, when they are still open and every standing crewman is in.
            if (in_ && _truck.DoorOpenL > 0.5f) _truck.SetDoors(0f, 0f);
        }

        /// <summary>
        /// Every standing hostage gets up and walks out of the bank - one way out for each part of the building -
        /// to a row outside.
        /// </summary>
        private void PeopleOut()
        {
            for (int p = 0; p < _people.Count; p++)
            {
                SwingActor a = _people[p].a;
                // A hostage whose at is 7 is left where he is.
                if (a == null || a.Down || a.ghost || _people[p].at == 7) continue;
                a.HandsUp(false, 0.45f);
                Vector3 lo = SwingJobBankSet.Local(a.Feet);
                var legs = new List<Vector3>(7);
                if (lo.z > 12f && Mathf.Abs(lo.x) < 15f)
                {
                    float s = Mathf.Sign(lo.x);
                    legs.Add(W(V(s * 10f, 0f, 14.2f)));
                    legs.Add(W(V(s * 10f, 0f, 11.9f)));
                    legs.Add(W(V(s * 8.6f, 0f, 7.6f)));
                    legs.Add(W(V(s * HandReach, 0f, 4.2f)));
                }
                else if (lo.x < -15f)
                {
                    legs.Add(W(V(-18.4f, 0f, ServedFor)));
                    legs.Add(W(V(-14.2f, 0f, 3.9f)));
                    legs.Add(W(V(-3f, 0f, 4f)));
                }
                else if (Mathf.Abs(lo.x) > 11.5f)
                {
                    float s = Mathf.Sign(lo.x);
                    legs.Add(W(V(s * 9.4f, 0f, 4.4f)));
                    legs.Add(W(V(s * HitGap, 0f, 4f)));
                }
                else
                {
                    float s = lo.x < 0f ? -1f : 1f;
                    legs.Add(W(V(Mathf.Clamp(lo.x, -2.4f, HitGap),
                                            0f, Mathf.Min(lo.z, 9f))));
                    legs.Add(W(V(s * 1.2f, 0f, 4f)));
                }
                legs.Add(W(SwingJobBankSet.DoorMark));
                legs.Add(W(V(0f, 0f, -3.3f)));
                // Outside, the hostages stand in a row 1.3 apart, with every other one 0.7 further
                // back so they do not overlap.
                legs.Add(W(V(-17f - p * 1.3f, 0f, -3.1f - (p & 1) * 0.7f)));
                // The pace varies over three steps, 1.5, 1.65 and 1.8, so the group does not walk
                // in step.
                GetUp(_people[p], legs, 1.5f + (p % 3) * 0.15f, SwingJobBankSet.Yaw(Vector3.forward));
            }
        }

        private void PeopleHandsDown()
        {
            foreach (Person p in _people)
                if (p.a != null && !p.a.Down) p.a.HandsUp(false, 0.45f);
            foreach (SwingActor c in _crew)
                if (c != null && !c.Down) c.AimAt(null, 0.3f);
        }

        // ---------------------------------------------------------------- Phase 1

        /// <summary>
        /// A hostage takes the round the crew's rifles are pointed at; the fifth one kills him.
        /// </summary>
        private void PersonTakesRound(Person p, Vector3 at, Vector3 dir, float hole)
        {
            if (!_on || !_hero || p.a == null || p.a.Down || _threatened != p.a || SwingPlayerDamage.Dead || SwingJobs.Retrying) return;
            // Hits closer together than HitGap count as one.
            if (_t - p.hitAt < HitGap) return;
            p.hitAt = _t;
            // Example: on the fifth hit that is spaced far enough apart, he dies.
            if (++p.hits >= 5)
            {
                // The flag is on only for the length of the killing shot, so PersonDown can tell
                // this death apart from his.
                _crewBlow = true;
                p.a.Shot(at, dir, 55f, hole, false);
                _crewBlow = false;
                return;
            }
            if (SwingBreakable.GoreOn) SwingBreakable.BloodSpray(at, -dir, 14f);
            SwingSfx.PersonHit(p.a, p.a.Chest, false, false, false, false, false);
        }

        private void PersonDown(Person p, SwingActor a)
        {
            if (!_crewBlow) SwingJobs.Fell(a, "hostage killed", "hostage hurt");
            if (_part == Part.Queue) Loud("somebody in the bank put down");
            if (!_on || SwingJobs.Retrying) return;
            bool byHim = !_crewBlow && a.DownByHim;
            if (byHim && !a.DownDead) { Word("YOU HIT A HOSTAGE", null); Log("a hostage hurt by his hand: " + a.name); }
            // A hostage who is only knocked down is not counted. A crew blow always counts,
            // whether or not it kills.
            if (!_crewBlow && !a.DownDead) return;   // a knocked-over hostage can be got back up - only the FINISHED ones count
            _lost++;
            Log($"hostage lost ({_lost}): {a.name}, {(_crewBlow ? "the crew's" : byHim ? "his" : "nobody's")}");
            // These lines are written for the hero side: a warning at two deaths, and the rule the
            // rest of the time.
            string warning = !_hero ? "A HOSTAGE IS DEAD" : _lost == 2 ? "A HOSTAGE IS DEAD  ·  ONE MORE AND THE MISSION FAILS" : "A HOSTAGE IS DEAD  ·  THE MISSION FAILS AT THREE";
            // The third death fails the mission. If Fail takes over the ending, End is skipped.
            if (_hero && _lost > 2) { Log($"failed: {_lost} hostages dead"); ThreatOff(); WordOff(); if (SwingJobs.Fail("TOO MANY HOSTAGES DIED", true, null, 0f)) return; End(); return; }
            if (byHim) Word("YOU HIT A HOSTAGE", warning);
            else if (_hero) Word(warning);
        }

        /// <summary>Every hostage gets down on a spot of his own. One at a time when <paramref name="now"/> is
        /// false (a herd does not fall at once), all together when it is true.</summary>
        private void GetDown(bool now)
        {
            // Both the body list and the frame's memory are cleared before anyone is placed.
            // Otherwise the spots from an earlier lie-down would block every new one.
            _laid.Clear();
            SwingJobFrame.Forget();
            int stagger = 0;
            int flat = 0, sat = 0;
            foreach (Person p in _people)
            {
                if (p.a == null || p.a.Down || p.a.ghost) continue;
                Stand(p);
                Cover(p);
                if (p.flat) flat++; else sat++;
                if (now) { On(p.a, p.spot, p.spotYaw); Lie(p, true); }
                else { p.downAt = Time.time + 0.55f + 0.22f * stagger++ + UnityEngine.Random.value * 0.25f; }
            }
            Log($"the people get down{(now ? ", at once" : "")}: {flat} flat on the floor, {sat} huddled");
        }

        /// <summary>
        /// Where each one goes: near the middle of the back room they huddle facing back, behind the desk at the
        /// west end one huddles in its lee, against the side walls they lie flat along the wall. Failing that, or
        /// anywhere else, they lie flat where they stand, facing any free way.
        /// </summary>
        private void Cover(Person p)
        {
            Vector3 where = SwingJobBankSet.Local(p.a.Feet);
            bool westNear = where.z > 12.8f && where.z < 17.2f && Mathf.Abs(where.x) < 9.6f;
            bool clerk = where.x < -15f && where.z < 9.2f;
            bool vault = Mathf.Abs(where.x) > 10.5f && Mathf.Abs(where.x) < 15f && where.z < 12f;
            if (westNear)
            {
                foreach (float nudge in Nudges)
                    if (Lay(p, V(Mathf.Clamp(where.x, -8f, 8f) + nudge, 0f, 14f), Vector3.back, false, null))
                        return;
            }
            else if (clerk)
            {
                if (Lay(p, DeskBack, Vector3.back, false, DeskWay))
                    return;
            }
            else if (vault)
            {
                // Sign picks the wall on his own side. The lie faces away from the middle along x,
                // and z is clamped to that wall's span.
                float vx = Mathf.Sign(where.x);                    // the wall's own side
                Vector2 wall = vx < 0f ? WestWall : EastWall;
                foreach (float nudge in Nudges)
                    if (Lay(p, V(vx * WallLie, 0f, Mathf.Clamp(where.z + nudge, wall.x, wall.y)),
                            V(vx, 0f, 0f), true, null))
                        return;
            }
            // nothing free there: lie down where he is, facing whichever way is free
            Vector3 out_ = SwingJobBankSet.Local(p.a.Feet + new Vector3(Mathf.Sin(p.a.Yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(p.a.Yaw * Mathf.Deg2Rad))) - where;
            out_.y = 0f;
            // A near-zero direction cannot be normalized, so it falls back to forward.
            out_ = out_.sqrMagnitude > 0.0001f ? out_.normalized : Vector3.forward;
            var here = new Vector3(where.x, 0f, where.z);
            // The ways are tried in order: straight ahead, right, left, then behind.
            foreach (Vector3 way in new[] { out_, new Vector3(out_.z, 0f, -out_.x), new Vector3(-out_.z, 0f, out_.x), -out_ })
                if (Lay(p, here, way, true, null))
                    return;
            // No way is free, so he stays where he stands, huddled, with no via point.
            p.spot = p.a.Feet;
            p.spotYaw = YawOf(SwingJobBankSet.Dir(out_));
            p.flat = false;
            p.hasVia = false;
        }

        /// <summary>
        /// Takes one floor spot for one hostage, proven free: a short walk there (straight, or round by
        /// <c>via</c>) that no wall blocks, room for the body, and a lane wide enough for the player to carry a
        /// man through between the laid ones.
        /// </summary>
        private bool Lay(Person p, Vector3 spot, Vector3 face, bool flat, Vector3? via)
        {
            Vector3 from = p.a.Feet;
            Vector3 at = W(spot);
            Vector3 to = SwingJobBankSet.Dir(face);
            at.y = from.y;                                         // the spot's own floor height, not the capsule's foot
            to.y = 0f;
            if (to.sqrMagnitude < 1e-6f) return false;
            to.Normalize();
            Vector3 turn = via.HasValue ? W(via.Value) : at;
            turn.y = from.y;
            // A straight walk may be at most 3 units long, and 4.5 when it goes round by the via
            // point. A spot farther off is refused, so the caller moves on to its next nudge or
            // way.
            if (Flat(turn - from) + Flat(at - turn) > 3f + (via.HasValue ? 1.5f : 0f)) return false;
            if (WalkBlocked(from, turn) || via.HasValue && WalkBlocked(turn, at)) return false;
            // The spot is the middle of the body. A flat body reaches 1.05 back and 0.95 forward,
            // 2.0 in all. A huddled body reaches 0.5 back and 0.42 forward, 0.92 in all.
            Vector3 feet = at - to * (flat ? 1.05f : 0.5f);        // the body's ends at the lie-down
            Vector3 head = at + to * (flat ? 0.95f : 0.42f);
            if (!SwingJobFrame.Room(feet, head, flat ? 0.24f : 0.28f, flat ? 0.45f : 0.85f, from)) return false;
            // _laid holds pairs of points, feet then head, one pair for each body already placed.
            // The step of 2 and the q + 1 bound rely on that pairing. Example: with bodies at 0.4
            // and 0.9 apart, only the 0.9 gap passes the 0.55 lane test.
            for (int q = 0; q + 1 < _laid.Count; q += 2)            // keep enough space between the men for the player to carry one through
                if (Gap(feet, head, _laid[q], _laid[q + 1]) < 0.55f) return false;
            // The body is recorded only after every check passes, so a refused try never shrinks
            // the lane left for later hostages.
            _laid.Add(feet); _laid.Add(head);
            p.spot = at;
            p.spotYaw = YawOf(to);
            p.flat = flat;
            p.hasVia = via.HasValue;
            p.via = turn;
            return true;
        }

        /// Does a straight hostage walk pass through a wall or obstacle?
        /// Every layer but Ignore Raycast counts, triggers do not.
        private static bool WalkBlocked(Vector3 from, Vector3 to)
        {
            if (Flat(to - from) < 0.1f) return false;
            return Physics.CheckCapsule(from + new Vector3(0f, 0.5f, 0f), to + new Vector3(0f, 0.5f, 0f), 0.17f, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
        }

        /// The shortest gap between two segments, measured flat (closest points of two 2D segments).
        private static float Gap(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            // Only the floor plan matters here, so every height is zeroed before the distance is
            // measured. Without that, a laid body on a different floor height would seem farther
            // off than it is.
            p1.y = q1.y = p2.y = q2.y = 0f;
            Vector3 segA = q1 - p1, segB = q2 - p2, segC = p1 - p2;
            float a = Vector3.Dot(segA, segA), e = Vector3.Dot(segB, segB), f = Vector3.Dot(segB, segC);
            // Both segments have shrunk to points, so the gap is just the distance between their
            // starts.
            if (a <= 1e-8f && e <= 1e-8f) return segC.magnitude;
            float s, u;
            if (a <= 1e-8f) { s = 0f; u = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(segA, segC);
                if (e <= 1e-8f) { u = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(segA, segB), denom = a * e - b * b;
                    // When the two segments are parallel the denominator is zero, so s starts at
                    // the first segment's start and u is worked out from it.
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    u = (b * s + f) / e;
                    // If the closest point on the second segment falls off either end, u is
                    // clamped to that end and s is worked out again against it. Clamping u alone
                    // would give a point that is not the nearest.
                    if (u < 0f) { u = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (u > 1f) { u = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            return (p1 + segA * s - (p2 + segB * u)).magnitude;
        }

        /// <summary>Put this person into his lie: face down when flat, huddled otherwise - held at once, or
        /// blended in.</summary>
        private void Lie(Person p, bool now)
        {
            if (p.a == null || p.a.Down) return;
            if (p.pup == null) p.pup = new SwingStoreFire.Puppet(p.a);
            p.a.civilian = false;                                  // his body is the puppet's to pose
            p.a.HandsUp(false, 0.5f);
            p.a.LookAway(0f);
            SwingStoreFire.Pose pose = p.flat ? SwingStoreFire.FaceDown : SwingStoreFire.Huddle;
            if (now) p.pup.Hold(in pose);
            else p.pup.Enter(in pose, p.flat ? 1f : 0.75f);
        }

        /// <summary>Get a hostage back up: at once if he is not posed, otherwise kneel (when flat), stand, and
        /// only then walk the path.</summary>
        private void GetUp(Person p, List<Vector3> path, float pace, float yaw)
        {
            p.downAt = -1f;
            p.going = false;
            if (p.a == null) return;
            // A pose under 0.02 weight, or a downed body, has nothing to blend out of, so he walks
            // at once.
            if (p.pup == null || p.pup.Weight < 0.02f || p.a.Down)
            {
                p.pup = null;                                      // the body owns his own legs again
                p.upStep = 0;
                p.after = null;
                p.a.civilian = true;
                if (path != null) p.a.Walk(path, pace, yaw);
                return;
            }
            p.after = path;
            p.afterPace = pace;
            p.afterYaw = yaw;
            if (p.flat)
            {
                p.pup.To(in SwingStoreFire.Kneel, 0.6f);           // a man on the floor kneels up first
                p.upStep = 1;
                // upAt has to match the kneel blend length, 0.6 s, or the stand would begin before
                // he is up on his knees.
                p.upAt = Time.time + 0.6f;                          // the blend's own length - StepDown finishes it
            }
            else
            {
                p.pup.Release(0.7f);                               // he was already huddled - let go, stand, then move
                p.upStep = 2;
                p.upAt = Time.time + 0.7f;
            }
        }

        private void Stand(Person p)
        {
            if (p == null) return;
            p.pup = null;
            p.downAt = -1f;
            p.going = false;
            p.upStep = 0;
            p.after = null;
            if (p.a != null) p.a.civilian = true;
        }

        private Person PersonFor(SwingActor a)
        {
            // Casting to object skips Unity's overloaded null check, so a destroyed actor is still
            // compared by reference.
            if ((object)a == null) return null;
            foreach (Person p in _people)
                if (ReferenceEquals(p.a, a)) return p;
            return null;
        }

        /// <summary>Each hostage's getting down and up: walk to his spot and lie there once his time comes; once
        /// told to get up, kneel, stand, and then walk his path.</summary>
        private void StepDown()
        {
            float now = Time.time;
            foreach (Person p in _people)
            {
                SwingActor a = p.a;
                if (a == null) continue;
                // A dead or ghost body drops every pose and pending step so that nothing moves it
                // again. The test runs first, so this reset takes place only once.
                if (a.Down || a.ghost) { if (p.pup != null || p.downAt >= 0f || p.upStep != 0) { p.pup = null; p.downAt = -1f; p.going = false; p.upStep = 0; p.after = null; } continue; }   // killed - nobody's to pose
                // A carried body is reset to standing, and the test keeps Stand from running again
                // on every frame.
                if (a.Carried || a.Heaved) { if (p.pup != null || p.downAt >= 0f || p.upStep != 0 || p.going) Stand(p); continue; }   // being carried - no pose, no walk

                // his time to get down: walk to the spot, or lie where he is
                if (p.downAt >= 0f && now >= p.downAt)
                {
                    p.downAt = -1f;
                    // He walks to the spot only if it is more than 0.12 away. Closer than that he
                    // just turns and lies down in place.
                    if (Flat(a.Feet - p.spot) > 0.12f) { a.Walk(p.hasVia ? new[] { p.via, p.spot } : new[] { p.spot }, 1.4f, p.spotYaw); p.going = true; }
                    else { a.TurnTo(p.spotYaw, 0.35f); Lie(p, false); }
                }
                else if (p.going && a.Arrived) { p.going = false; Lie(p, false); }

                // back up and walking his path - the kneel first, then the stand, then the path
                if (p.upStep == 1 && now >= p.upAt && p.pup != null)
                {
                    p.pup.Release(0.7f);
                    p.upStep = 2;
                    p.upAt = now + 0.7f;
                }
                else if (p.upStep == 2 && now >= p.upAt)
                {
                    p.upStep = 0;
                    p.pup = null;
                    a.civilian = true;
                    if (p.after != null) { a.Walk(p.after, p.afterPace, p.afterYaw); p.after = null; }
                }
            }
        }

        private void LateUpdate()
        {
            if (_part == Part.Idle) return;
            StepDown();                                            // who is on the floor, who is up and walking
            StepWord();
            // dt is capped at 0.1 so one long frame cannot jump the blend.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            float weight = Time.time;
            foreach (Person p in _people)                          // the lie and the kneel, blended in over the walk
                if (p.pup != null && p.a != null && !p.a.Down && !p.a.ghost && !p.a.Carried && !p.a.Heaved)
                {
                    if (dt > 0f) p.pup.Apply(dt, weight);
                    // Past half weight the pose is the one that gets drawn.
                    if (p.pup.Weight > 0.5f) p.a.PoseDrawn();
                }
        }

        // ---------------------------------------------------------------- The booth

        /// <summary>Show the scolding now, and a second line a beat later when there is one.</summary>
        private void Word(string now, string then = null)
        {
            // A line with a follow-up stays up for Calm; a single line stays up for 4 s.
            SwingToast.Say(now, SwingToast.Rank.Danger, then != null ? Calm : 4f, WordKey, false);
            _wordNext = then;
            _wordAt = then != null ? Time.unscaledTime + 1.1f : -1f;
        }

        private void WordOff()
        {
            _wordAt = -1f;
            _wordNext = null;
            SwingToast.Clear(WordKey);
        }

        private void StepWord()
        {
            if (_wordAt < 0f || Time.unscaledTime < _wordAt) return;
            _wordAt = -1f;
            // The second line is dropped if the job has stopped or is being retried in the
            // meantime.
            if (_on && !SwingJobs.Retrying && _wordNext != null)
                SwingToast.Say(_wordNext, SwingToast.Rank.Danger, 4.5f, WordKey, false);
            _wordNext = null;
        }

        // ---------------------------------------------------------------- the movie

        private void DropCase(Vector3 at)
        {
            if (_case == null)
            {
                var steel = new Material(Shader.Find("Standard")) { name = "Box 1138", color = new Color(0.16f, 0.17f, 0.18f) };
                steel.SetFloat("_Metallic", 0.8f);
                steel.SetFloat("_Glossiness", 0.5f);
                var box = new GameObject("Box 1138 (the crew's)", typeof(MeshFilter), typeof(MeshRenderer));
                box.transform.SetParent(_set, false);
                box.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                box.GetComponent<MeshRenderer>().sharedMaterial = steel;
                box.transform.localScale = new Vector3(0.56f, 0.2f, 0.36f);
                _case = box.transform;
            }
            _case.SetPositionAndRotation(at + Vector3.up * 0.1f, Quaternion.Euler(0f, SwingJobBankSet.Yaw(new Vector3(0.4f, 0f, 1f)), 0f));
            _case.gameObject.SetActive(true);
        }

        private void CastStrike()
        {
            // Destroying the set removes every object under it, including the case, so the
            // references are only cleared here.
            if (_set != null) UnityEngine.Object.Destroy(_set.gameObject);
            _set = null;
            _case = null;
            _soldier = null;
            _people.Clear();
            _crew.Clear();
            _officers.Clear();
            _dressing.Clear();
            _castSaid = false;
            _castAt = 0;
        }

        private static SwingCutscene.Shot Push(float at, float len, Vector3 eye, Vector3 eyeTo, Vector3 look,
            float fov, string note)
        {
            Vector3 here = W(look);
            SwingCutscene.Shot s = SwingJobs.FilmShot(at, len, W(eye), here, fov, note, () => here);
            s.eyeTo = W(eyeTo);
            s.lookTo = here;
            s.hand = 0.05f;
            return s;
        }

        private void PlayFilm()
        {
            Said[] says = _hero ? HeroSays : VillainSays;
            string speaker = _hero ? "THE COLONEL" : "THE SHARK MAN";
            Color ink = _hero ? SwingUI.HeroC : SwingUI.VillainC;
            var all = new List<SwingCutscene.Shot>(5);
            var cues = new List<SwingCutscene.Cue>();
            var sayings = new List<SwingCutscene.Line>();

            float first;
            SwingJobs.FilmSay(cues, sayings, 0.6f, says[0].clip, speaker, says[0].text, ink, out first);
            float firstEnd = 0.6f + first + 0.4f;
            all.Add(Push(0f, firstEnd, V(8.5f, 2f, -19.5f), V(6f, 1.9f, -15.5f), V(0f, 4.4f, 0f), 46f, Name));

            float second;
            SwingJobs.FilmSay(cues, sayings, firstEnd + 0.3f, says[1].clip, speaker, says[1].text, ink, out second);
            float secondEnd = firstEnd + 0.3f + second + 0.5f;

            // the queue: the eye that has the fewest things between it and the line
            Vector3 queueLook = V(-2.9f, 1.65f, 12.6f);
            Vector3 queueEye = V(1.6f, 1.8f, 9.6f);
            int fewest = int.MaxValue;
            // Each eye is tried as it is and then 1.5 nearer the queue. The search stops at the
            // first eye with nothing in the way, and otherwise keeps the least blocked.
            foreach (Vector3 tryEye in new[] { V(1.6f, 1.8f, 9.6f), V(2.3f, 1.8f, 10.3f), V(1f, 1.8f, 9f), V(2.6f, 1.8f, 9.2f) })
            {
                foreach (float closer in new[] { 0f, 1.5f })
                {
                    Vector3 eye = tryEye + (queueLook - tryEye).normalized * closer;
                    eye.y = 1.8f;
                    int blocked = SwingJobFrame.Blocked(W(eye), W(queueLook), 1.2f, 36f);
                    if (blocked < fewest) { fewest = blocked; queueEye = eye; }
                    if (blocked == 0) break;
                }
                if (fewest == 0) break;
            }
            all.Add(Push(firstEnd, secondEnd - firstEnd, queueEye, Vector3.Lerp(queueEye, queueLook, 0.12f), queueLook, 36f, "THE QUEUE"));

            float third;
            SwingJobs.FilmSay(cues, sayings, secondEnd + 0.3f, says[2].clip, speaker, says[2].text, ink, out third);
            // The vault shot covers the first 48% of the third line, and the box shot covers the
            // rest.
            float vaultEnd = secondEnd + 0.3f + third * 0.48f;
            float thirdEnd = secondEnd + 0.3f + third + 0.4f;
            all.Add(Push(secondEnd, vaultEnd - secondEnd, V(0.4f, 1.65f, 18.2f), V(-1.2f, 1.62f, 18.7f),
                V(-6f, 1.5f, 21f), 40f, "THE VAULT"));
            all.Add(Push(vaultEnd, thirdEnd - vaultEnd, V(6.2f, 1.6f, 26.1f), V(6.2f, 1.45f, 26.9f),
                V(6.2f, 1.35f, 28.3f), 34f, "BOX 1138"));

            float fourth;
            SwingJobs.FilmSay(cues, sayings, thirdEnd + 0.3f, says[3].clip, speaker, says[3].text, ink, out fourth);
            float fourthEnd = thirdEnd + 0.3f + fourth + 0.8f;
            Vector3 windowLook = V(-3.35f, 1.8f, 11.95f);
            Vector3 windowEye = V(-2f, 1.8f, 16f);
            // Layer 2, Ignore Raycast, does not count, and neither do triggers.
            if (Physics.CheckSphere(W(windowEye), 0.22f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                windowEye = V(-2f, 1.8f, 15.6f);                   // something in the way: a little nearer
            all.Add(Push(thirdEnd, fourthEnd - thirdEnd, windowEye, Vector3.Lerp(windowEye, windowLook, 0.06f),
                windowLook, 38f, "THE WINDOW"));

            Vector3 ear = W(SwingJobBankSet.DoorMark) + Vector3.up * 1.6f;
            _film = SwingCutscene.Play(Name, all, cues, sayings, () => ear, FilmEnd, null).Fades(0.3f, 0.3f).Exposed();
        }

        // ---------------------------------------------------------------- opening the box

        private bool FileUp { get { return _boxFilm != null || _fileFilm != null; } }   // a film of the writings and box contents is up right now

        private void BoxInHand()
        {
            // Picked is 1 when the box was opened and any other non-zero value when it was sealed.
            // Once either is chosen, the film is not shown again.
            if (_picked != 0) { Log($"box 1138: answered already ({(_picked == 1 ? "opened" : "sealed")})"); TookBox(); return; }
            try { PlayBoxFilm(); }
            catch (Exception e) { Debug.LogException(e); FileAway(); TookBox(); }
        }

        /// <summary>The close-up: a hand-held shot that pushes a short way along the line from the eye to what
        /// it looks at.</summary>
        private static SwingCutscene.Shot Single(float at, float len, Vector3 eye, Vector3 look, float fov,
            float push, string note, System.Func<Vector3> on = null)
        {
            SwingCutscene.Shot s = SwingJobs.FilmShot(at, len, eye, look, fov, note, on);
            s.hand = 0.04f;                                          // a camera held in your hand at close range
            s.eyeTo = eye + (look - eye).normalized * push;
            s.lookTo = look;
            return s;
        }

        /// <summary>The most open of eight ways round from where he faces, and how far it is clear.</summary>
        private Vector3 OpenWay(Vector3 head, out float room)
        {
            Vector3 way = Fwd(_motor.FacingYaw * Mathf.Deg2Rad);
            room = 0f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Fwd((_motor.FacingYaw + i * 45f) * Mathf.Deg2Rad);
                float d = TruckAccel;
                RaycastHit hit = default;
                // A way with no hit counts as clear for the whole TruckAccel length.
                if (Physics.Raycast(head, dir, out hit, TruckAccel, ~0, QueryTriggerInteraction.Ignore)) d = hit.distance;
                // A new way must be more than 0.2 longer to win, so the first near-tie, which is
                // his own facing, wins.
                if (d > room + 0.2f) { room = d; way = dir; }
            }
            return way;
        }

        private Vector3 HisHead()
        {
            SwingProceduralRig rig = _motor.GetComponentInChildren<SwingProceduralRig>();   // his head bone, wherever he stands
            Vector3 feet = _motor.transform.position;
            if (rig == null || rig.BoneHead == null) return feet + Vector3.up * 1.62f;
            Vector3 head = rig.BoneHead.position;
            // A head more than 0.8 out from his feet means he is lying down, so his standing head
            // height is used.
            if (new Vector2(head.x - feet.x, head.z - feet.z).magnitude > 0.8f) return feet + Vector3.up * 1.62f;   // lying down: head is out from his feet - watch over the feet
            return head;
        }
    }
}
