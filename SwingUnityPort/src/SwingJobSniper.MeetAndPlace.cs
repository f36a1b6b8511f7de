/*
 * Stages a sniper job's meeting on a park terrace and runs it. The meet clock drives timed events,
 * diners are walked off along lanes, and those out of sight are removed. The terrace shot is
 * filmed for the cutscene. Placement works in two stages: StartLooking gathers candidate roofs and
 * meet spots and lends tree crowns colliders, then StepPlace spends a few tries a frame calling
 * TryPlace until one roof and spot pass. TryPlace commits the room frame (_o, _n, _r) plus the
 * car's stop points, and W and LocalOf convert through that frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobSniper : MonoBehaviour
    {
        /// <summary>The cutscene shot of the terrace while he talks with his company.</summary>
        private void TerraceShot(List<SwingCutscene.Shot> shots, List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float t, string who, Color ink)
        {
            // The clip prefix depends on Hero; "with" is appended when the line is filmed.
            string clip = Hero ? "job_sniper_colonel_meet_" : "job_sniper_shark_meet_";
            // Defaults for when no seat is planned: look at a point 1 up and 7 forward in the room
            // frame, from the nest's lip raised by EyeUp.
            Vector3 lookC = W(0f, 1f, 7f);
            Vector3 eye = Lip + Vector3.up * EyeUp;

            if (_planHis >= 0)
            {
                // sp is his table on the ground; the look point sits Sink of the way from it
                // toward the first family position, at his height, raised 1.3.
                Vector3 sp = W(Tables[_planHis].x, 0f, Tables[_planHis].z);
                Vector3 fam = _planFamily[0]; fam.y = sp.y;
                lookC = Vector3.Lerp(sp, fam, Sink) + Vector3.up * 1.3f;
                // Zero marks "no eye found yet" for the searches below.
                eye = Vector3.zero;
                // A clear spot behind him, with a free line from there to what the camera looks at.
                foreach (float side in new float[] { 0.8f, -0.8f })
                {
                    // A camera spot 3.2 along the room's facing from his table and 0.8 to either
                    // side, lifted by LaneClear.
                    Vector3 c = sp + _n * 3.2f + _r * side + Vector3.up * LaneClear;
                    if (!SwingJobFrame.Free(c, lookC, 1.6f, 40f)) continue;
                    eye = c; break;
                }
                // Neither spot behind him had a free line to the look point.
                if (eye == Vector3.zero)
                {
                    // Otherwise off to one side of him, his own side first.
                    float sd = Tables[_planHis].x > 0f ? 1f : -1f;
                    bool framed = false;
                    foreach (float side in new float[] { sd, -sd })
                    {
                        // Distances out to the side, far to near: 5.2, 4.2, then RunPace.
                        foreach (float back in new float[] { 5.2f, 4.2f, RunPace })
                        {
                            Vector3 c = sp + _r * (side * back) - _n * 0.9f + Vector3.up * LaneClear;
                            // The first candidate is kept even when blocked, so eye is never left
                            // at zero.
                            if (eye == Vector3.zero) eye = c; // least-bad fallback
                            if (!SwingJobFrame.Free(c, lookC, 1.6f, 40f)) continue;
                            eye = c; framed = true; break;
                        }
                        if (framed) break;
                    }
                }
            }

            // FilmSay reports the line's length through dur; the line starts 0.3 s into the shot.
            SwingJobs.FilmSay(cues, lines, t + 0.3f, clip + "with", who, Hero ? WithHero : WithVillain, ink, out float dur);
            // The shot holds 0.8 s past the line's end: t = 10 and dur = 4 give until = 15.1, a
            // 5.1 s shot.
            float until = t + 0.3f + dur + 0.8f;
            SwingCutscene.Shot s = SwingJobs.FilmShot(t, until - t, eye, lookC, _planHis >= 0 ? 40f : SeesBodyFrom, "THE TERRACE", () => lookC);
            // Over the shot the eye drifts a tenth of the way toward the look point.
            s.eyeTo = Vector3.Lerp(eye, lookC, 0.1f); s.lookTo = lookC;
            s.aperture = 6f; s.hand = 0.03f;
            shots.Add(s);
        }

        /// <summary>
        /// Advances the meet clock one frame. Being spotted ends the step at once, and a find ends
        /// it before the timeout is checked.
        /// </summary>
        private void StepMeet(Vector3 me, float dt)
        {
            _meetT += dt;
            // Too close to the meet and too low: they see you.
            if (Flat(me - W(0f, 0f, 8f)) < 30f && me.y < _o.y + LeftFor)
            {
                Alarm("THEY'VE SEEN YOU", false);
                return;
            }

            // The flags make each timed event fire once.
            if (!_familyIn && _meetT >= FamilyGoesAt) FamilyIn();
            if (!_companyGone && _meetT >= CompanyGoesAt) CompanyLeaves();
            Spot();
            if (!_lookedRound && _meetT >= FoundAt) LookRound();
            // When a find is handled this frame, the timeout isn't also raised.
            if (StepFinds()) return;
            if (_meetT >= MeetFor) Alarm("THE MEETING IS OVER. HE'S LEAVING", false);
        }

        /// <summary>Can any diner still on the terrace see this point?</summary>
        private bool MeetSees(Vector3 p)
        {
            // Only diners with an actor who are up and not yet gone can see; the 15 is passed to
            // Sight as is.
            foreach (Diner d in _diners)
                if (d.a != null && !d.a.Down && !d.gone && Sight(EyesOf(d), d.a.Yaw, p, 15f)) return true;
            return false;
        }

        /// <summary>The family goes into the bar, each on his own lane, so his line is clear.</summary>
        private void FamilyIn()
        {
            // Set before the loop, so this runs once even when no family member can move.
            _familyIn = true;
            int k = 0;
            foreach (Diner d in _diners)
            {
                // Skip anyone who isn't family, has no actor, is down or is already leaving.
                if (!d.family || d.a == null || d.a.Down || d.leaving) continue;
                Vector3 from = LocalOf(d.a.Feet);
                // Bar spots are taken in order; extra family members share the last one.
                Vector3 sit = BarSpots[Mathf.Min(k, BarSpots.Length - 1)];
                from.y = 0f;
                // Each member's lane is offset 0.3 from the next: k = 0, 1, 2 give -0.3, 0 and
                // +0.3 around _planFamLane. _way is a shared scratch list, so it is copied to
                // world points before the next call refills it.
                WayFrom(from, _planFamLane + (k - 1) * 0.3f, sit, _way);
                k++;

                Vector3[] world = new Vector3[_way.Count];
                for (int j = 0; j < world.Length; j++) world[j] = W(_way[j]);
                d.a.LookAway(0.4f);
                d.a.Walk(world, BeatPace, SetYaw);
            }
            // He is only told the line is clear when someone actually went in, no alarm is up and
            // the target is still standing.
            if (k > 0 && !_alarm && _target != null && !_target.Down)
                SayMeet("clear", "The family's gone inside. You're clear.", "The family has gone in. Now.");
            Log("the family's shown in to the bar: his line is clear");
        }

        /// <summary>His company leaves by the back and he is left alone.</summary>
        private void CompanyLeaves()
        {
            // Set first, so a missing or downed companion doesn't make this run again.
            _companyGone = true;
            Diner co = _company;
            if (co == null || co.a == null || co.a.Down || co.leaving) return;
            Leave(co, 1.25f, _planCoLane);
            // His seat loses its look-at point now that she has gone.
            if (_hisSeat != null && _hisSeat.seat != null) _hisSeat.seat.lookF = null;
            if (!_alarm && _target != null && !_target.Down)
                SayMeet("alone", "She's leaving. He's on his own now.", "His guest is leaving. He is alone.");
            Log("his company leaves by the back");
        }

        /// <summary>Gets a seated diner to his feet where he sits.</summary>
        private void StandUp(Diner d)
        {
            // Does nothing unless the diner has an actor, is up and is still seated.
            if (d == null || d.a == null || d.a.Down || !d.seated) return;
            d.seated = false;
            // A sunk diner is first held in the seat's pose at 0 and put back on his floor feet,
            // keeping his yaw.
            if (d.sunk) { SwingStoreFire.Pose p = SitPose(0f); d.seat.Hold(in p); d.a.Place(d.floorFeet, d.a.Yaw); d.sunk = false; }
            d.seat.lookF = null;
            // The seat lets go over 0.45 s.
            d.seat.Release(0.45f);
            d.a.keepHeight = false;
        }

        /// <summary>Where a seated diner's feet are before he moves off: behind his chair.</summary>
        private Vector3 ChairBack(Diner d) { return d.table >= 0 ? ChairBackOf(d.table, d.side) : d.a.Feet; }

        /// <summary>A diner gets up and walks off: standing up, out behind the chair,
        /// then along his lane, and gone.</summary>
        private void Leave(Diner d, float pace, float lane)
        {
            // He is stood first, so his seat releases before he walks.
            StandUp(d);
            List<Vector3> path = new List<Vector3>(10);
            if (d.table >= 0) path.Add(ChairBack(d));
            // The lane starts behind the chair for a diner at a table, otherwise at his feet,
            // flattened into the room frame.
            Vector3 from = LocalOf(path.Count > 0 ? path[0] : d.a.Feet); from.y = 0f;
            // With no target, WayFrom gives just the lane out; its local points are turned into
            // world points after the chair-back point.
            WayFrom(from, lane, null, _way);
            foreach (Vector3 c in _way) path.Add(W(c));

            d.a.LookAway(0f);
            d.a.Walk(path, pace);
            d.leaving = true;
            // MeetTick marks him gone once he is within 0.8 of this last point.
            d.end = path[path.Count - 1];
        }

        private void MeetScatter()
        {
            // The scream comes from one head: the first diner's, replaced by the first woman's if
            // one is found.
            int n = 0; Vector3? scream = null; bool woman = false;
            foreach (Diner d in _diners)
            {
                // He himself, diners without actors, the downed and the gone all stay.
                if (d.him || d.a == null || d.a.Down || d.gone) continue;
                if (!scream.HasValue || (d.woman && !woman)) { scream = d.a.Head; woman = d.woman; }
                // Runners spread over three lanes by count: n = 0, 1, 2, 3 give -0.4, 0, +0.4,
                // -0.4.
                Leave(d, RunPace, -0.4f + 0.4f * (n++ % 3));
            }
            if (scream.HasValue) SwingSfx.Scream(scream.Value, woman);
            if (n > 0) Log($"the meet scatters: {n} out the back");
        }

        /// <summary>
        /// Handles a diner being shot. The hit is always reported and logged, but it is only
        /// counted while in play, and the lines and alarm only come if no alarm is up yet.
        /// </summary>
        private void DinerDown(Diner d)
        {
            SwingActor a = d.a;
            if (a == null) return;
            SwingJobs.Fell(a, "innocent killed", "innocent hurt");
            d.seated = false;
            Log(a.name + " down" + (a.DownDead ? ", dead" : ""));
            if (!InPlay) return;
            _downs++;

            if (_alarm) return;
            // The wrong-man flag picks both the spoken line and the alarm text.
            if (d.wrongMan) SayMeet("wrong", "That wasn't him. He's running.", "That was not him. Now he runs.");
            else SayMeet("civilian", "That was a civilian, son. He's running.", "An innocent. And now he runs.");
            Alarm(d.wrongMan ? "THAT WASN'T HIM  ·  HE'S RUNNING" : "A CIVILIAN IS DOWN  ·  HE'S RUNNING", true);
        }

        private void HeGoes()
        {
            // Sends him out: to his car when it can still be used, else running on foot.
            if (_target == null || _target.Down) return;
            // He gets up where he sits and walks out behind his chair, past the front and out the door to his car.
            StandUp(_hisSeat);
            _target.LookAway(0f);

            // The car is used only when it exists, has a root and isn't loose. His way is behind
            // his chair, the terrace front, the stand by the drive, then the car door, all points
            // TryPlace found.
            if (_car != null && _car.root != null && !_car.loose)
            {
                List<Vector3> way = new List<Vector3>(4);
                if (_hisSeat != null) way.Add(ChairBack(_hisSeat));
                way.Add(_front); way.Add(_stand); way.Add(_door);
                _target.Walk(way, 4.6f);
                Go(Phase.Bolt);
            }
            else RunForIt();
        }

        /// <summary>Diners who have walked off are removed once they can't be seen.</summary>
        private void MeetTick()
        {
            // Drops actorless diners, marks walkers as gone on arrival and destroys gone ones out
            // of view.
            if (_diners.Count == 0) return;
            // Whether a walked-off diner is seen is checked four times a second.
            bool seen = Time.unscaledTime >= _seenAt;
            if (seen) _seenAt = Time.unscaledTime + .25f;
            // The loop runs backwards so RemoveAt doesn't skip entries.
            for (int i = _diners.Count - 1; i >= 0; i--)
            {
                Diner d = _diners[i];
                // He is never removed here.
                if (d.him) continue;
                if (d.a == null) { _diners.RemoveAt(i); continue; }
                if (!d.leaving || d.a.Down) continue;
                // Gone means the walk has ended within 0.8 flat of the path's end.
                if (!d.gone && d.a.Arrived && Flat(d.a.Feet - d.end) < .8f) d.gone = true;
                // Gone diners still in view are kept until a later check finds them unseen.
                if (d.gone && seen && !SwingJobUnseen.Seen(d.a))
                {
                    SwingReplay.Ghost(d.a.gameObject);
                    Destroy(d.a.gameObject);
                    // The company reference is cleared so later code doesn't use a destroyed
                    // diner.
                    if (d == _company) _company = null;
                    _diners.RemoveAt(i);
                }
            }
        }

        /// <summary>Each seated diner's seat pose is applied.</summary>
        private void SeatsTick(float dt)
        {
            // Every diner with a seat and an actor has the seat applied, seated or not, on scaled
            // game time.
            float now = Time.time;
            for (int i = 0; i < _diners.Count; i++)
            {
                Diner d = _diners[i];
                if (d.seat != null && d.a != null) d.seat.Apply(dt, now);
            }
        }

        /// <summary>
        /// True when any diner other than him is seen.
        /// </summary>
        private bool MeetSeen()
        {
            foreach (Diner d in _diners)
                if (!d.him && d.a != null && SwingJobUnseen.Seen(d.a)) return true;
            return false;
        }

        /// <summary>
        /// Tears the meet down so it can be staged again. Every other diner's actor is ghosted and
        /// destroyed; he is only dropped from the list.
        /// </summary>
        private void ClearMeet()
        {
            foreach (Diner d in _diners)
                if (!d.him && d.a != null)
                {
                    SwingReplay.Ghost(d.a.gameObject);
                    Destroy(d.a.gameObject);
                }
            _diners.Clear();
            _hisSeat = _company = null;
            if (_meetRoot != null)
            {
                SwingReplay.Ghost(_meetRoot.gameObject);
                Destroy(_meetRoot.gameObject);
            }
            _meetRoot = null;
            _meetT = 0f;
            // Every meet flag goes back to its start value, along with the clock and the spot
            // timer.
            _meetStaged = _familyIn = _companyGone = _lookedRound = _heSees = false;
            _spotAt = 0f;
            _finds.Clear();
            _bodies.Clear();
        }

        // --- the room's frame ---

        private Vector3 W(Vector3 local)
        {
            // Room-local to world: x runs along _r, z along _n, and y is measured from SlabTop
            // above _o. So W(0, 1, 7) is _o + 7·_n + up·(1 + SlabTop).
            return _o + _r * local.x + Vector3.up * (local.y + SlabTop) + _n * local.z;
        }

        private Vector3 W(float x, float y, float z) { return W(new Vector3(x, y, z)); }

        /// <summary>
        /// The inverse of W; it holds because TryPlace builds _r and _n as level unit vectors at
        /// right angles.
        /// </summary>
        private Vector3 LocalOf(Vector3 world)
        {
            Vector3 d = world - _o;
            return new Vector3(Vector3.Dot(d, _r), d.y - SlabTop, Vector3.Dot(d, _n));
        }

        /// <summary>The room's facing as a yaw in degrees.</summary>
        private float SetYaw { get { return Mathf.Atan2(_n.x, _n.z) * 57.29578f; } } // 180/π

        /// <summary>
        /// The nest's lip: RunPace out from the nest along its facing.
        /// </summary>
        private Vector3 Lip { get { return _nest + _facing * RunPace; } }

        // --- placing the job ---

        private void ForgetPlace()
        {
            CrownsBack();
            DropSpares();
            _placed = false;
            _looking = false;
            _placeRetry = 0f;
            if (_set != null) Destroy(_set.gameObject);
            _set = null;
            if (_job != null) _job.ringAt = Vector3.zero;
        }

        /// <summary>A few placement tries a frame, within a time budget.</summary>
        private void StepPlace()
        {
            if (Time.unscaledTime < _placeRetry) return;
            if (!_looking) { StartLooking(); return; }

            // At least one try runs each frame even past the budget, and at most TriesAFrame.
            double until = Time.realtimeSinceStartupAsDouble + LookBudget;
            for (int i = 0; i < TriesAFrame && (i == 0 || Time.realtimeSinceStartupAsDouble < until); i++)
            {
                // Every roof has failed: colliders go back and the search waits 30 s.
                if (_nestI >= _nests.Count)
                {
                    CrownsBack();
                    _looking = false;
                    _placeRetry = Time.unscaledTime + 30f;
                    Debug.Log($"[SWING] job · the sniper: NO PLACE, so no ring: {_nests.Count} roofs tried, none sees a clear meet on the lawn; looking again in 30 s");
                    return;
                }
                // This roof's spots are used up, so the next roof starts at the first spot.
                if (_tryI >= _tries.Count) { _nestI++; _tryI = 0; continue; }

                Nest nest = _nests[_nestI];
                // _tryI is bumped here, so the logged try number counts from 1.
                if (!TryPlace(nest, _tries[_tryI++])) continue;
                _nest = nest.at;
                _facing = nest.facing;
                _foot = nest.foot;
                // The lent crown colliders are removed before the set is built.
                CrownsBack();
                _looking = false;
                BuildSet();
                _placed = true;
                _builtFor = SwingSignage.Built;
                _job.ringAt = _foot;
                Debug.Log($"[SWING] job · the sniper: the ring's on the street at {_foot:F1}; the nest at {Lip:F1}; the meet at {_o:F1}, {Vector3.Distance(Lip, W(0f, 1.3f, 5.5f)):0} m from it (try {_tryI} of roof {_nestI + 1}); his car stops at {_stop:F1}");
                return;
            }
        }

        /// <summary>Reads the park's drive and bounds, gathers the candidate roofs and the list of meet spots to try.</summary>
        private void StartLooking()
        {
            List<List<Vector2>> paths = SwingCentralPark.ParkPaths;
            // The park must be built, with at least three paths and a drive of at least 8 points,
            // otherwise it is checked again in 3 s.
            if (SwingCentralPark.Root == null || paths == null || paths.Count < 3 || paths[0].Count < 8)
            {
                _placeRetry = Time.unscaledTime + 3f;
                return;
            }

            _loop.Clear();
            // The drive loop takes every point but the last; TryPlace wraps from the end back to
            // the start.
            for (int i = 0; i < paths[0].Count - 1; i++) _loop.Add(paths[0][i] / U);
            SwingCentralPark.Bounds(out float x0, out float x1, out float z0, out float z1);
            _park.SetMinMax(new Vector3(x0, 0f, z0) / U, new Vector3(x1, 0f, z1) / U);
            float width = x1 - x0, depth = z1 - z0;
            // The lawn sits 22% of the width and 36% of the depth short of the park's middle. A
            // park 100 by 200 centred on 0 gives (-22, -72) before the divide by U.
            _lawn = new Vector2((x0 + x1) * 0.5f - width * 0.22f, (z0 + z1) * 0.5f - depth * 0.36f) / U;
            _lawnY = (SwingCentralPark.SurfaceTop + 1f) / U;
            // Transforms are synced so the raycasts below see current positions.
            Physics.SyncTransforms();

            // Roofs: big and tall enough, outside the park, at a fair range from the lawn.
            _nests.Clear();
            Vector3? taken = SwingOverwatch.Nest;
            IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
            for (int i = 0; i < boxes.Count; i++)
            {
                SwingCityBoxes.Box box = boxes[i];
                // Footprint is checked in raw units, height below after the divide by U.
                if (box.floorOnly || box.w < 26f || box.d < 26f) continue;
                float top = box.top / U;
                if (top < 16f || top > 130f || SwingCentralPark.IsParkWorld(box.x, box.z)) continue;
                Vector3 roof = new Vector3(box.x, box.top, box.z) / U;
                Vector3 to = new Vector3(_lawn.x - roof.x, 0f, _lawn.y - roof.z);
                float dist = to.magnitude;
                if (dist < 45f || dist > 220f) continue;

                // The face points toward the lawn along the axis where the offset is larger
                // relative to the box's size on that axis.
                bool alongX = Mathf.Abs(to.x) / box.w > Mathf.Abs(to.z) / box.d;
                Vector3 face = alongX ? new Vector3(Mathf.Sign(to.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(to.z));
                float half = (alongX ? box.w : box.d) * 0.5f / U;
                if (half < 5.9f) continue;
                // Lower is better: how far the range is from 100, plus LaneClear times how far the
                // height is from SeesBodyFrom.
                float score = Mathf.Abs(dist - 100f) + LaneClear * Mathf.Abs(top - SeesBodyFrom);
                Vector3 side = Vector3.Cross(Vector3.up, face);

                // Up to three spots along the edge, centre first; the first that passes is the
                // roof's only nest.
                foreach (float off in new float[] { 0f, 5f, -5f })
                {
                    Vector3 at = roof + face * (half - NestInset) + side * off;
                    // 900 is 30 squared, so nests within 30 of the overwatch nest are skipped.
                    if (taken.HasValue && (taken.Value - at).sqrMagnitude < 900f) continue;
                    if (!RoofFooting(at, out Vector3 g)) continue;
                    // There must be roof under the lip, within 0.3 of the footing's height.
                    if (!Physics.Raycast(g + face * RunPace + Vector3.up * LookTurn, Vector3.down, out RaycastHit hit, 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    if (Mathf.Abs(hit.point.y - g.y) > 0.3f) continue;
                    if (!StreetFoot(g + face * NestInset, face, out Vector3 foot)) continue;
                    _nests.Add(new Nest { at = g, facing = face, foot = foot, score = score });
                    break;
                }
            }
            _nests.Sort((p, q) => p.score.CompareTo(q.score));
            if (_nests.Count > MostNests) _nests.RemoveRange(MostNests, _nests.Count - MostNests);

            // Meet spots: the preferred ones, then a grid round the lawn at each turn.
            _tries.Clear();
            // Preferred spots come first. In every spot, y holds the terrace's turn in degrees,
            // which TryPlace reads as a rotation.
            _tries.AddRange(Preferred);
            // Each turn adds 12 x values by 14 z values, 168 spots, so nine turns add 1512.
            foreach (float turn in new float[] { 0f, -15f, 15f, -30f, 30f, -45f, 45f, -60f, TravelJump })
                for (float x = -24f; x <= 20f; x += 4f)
                    for (float z = -28f; z <= 24f; z += 4f)
                        _tries.Add(new Vector3(x, turn, z));

            _nestI = _tryI = 0;
            // Crowns get colliders so sight lines through trees fail; transforms are synced so the
            // new colliders are hit.
            CrownsLent();
            Physics.SyncTransforms();
            _looking = true;
        }

        /// <summary>A free bit of street out from the roof's edge, for the ring.</summary>
        private static bool StreetFoot(Vector3 edge, Vector3 f, out Vector3 foot)
        {
            // Distances out from the edge are tried in order, and the first clear, grounded one
            // wins. On failure foot is left at the edge.
            foot = edge;
            foreach (float step in new float[] { 5.5f, CardFor, 6.5f, DriveClear, 8f, 2.5f, LeftFor })
            {
                Vector3 p = edge + f * step;
                float y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
                p.y = y;
                // Room for a standing body above the street.
                if (Physics.CheckCapsule(p + Vector3.up * 0.65f, p + Vector3.up * LaneClear, 0.48f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                if (!Physics.Raycast(p + Vector3.up * LookTurn, Vector3.down, out RaycastHit hit, 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                // Real ground must lie within Sink of the street height there; the foot is put on
                // the hit point.
                if (Mathf.Abs(hit.point.y - y) > Sink) continue;
                foot = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>Tries one meet spot for one roof: the terrace must sit clear on the lawn, his car must have
        /// somewhere to stop, and the nest must see him at every mark.</summary>
        private bool TryPlace(Nest nest, Vector3 t)
        {
            // The candidate origin is the lawn plus the spot's offset.
            Vector3 o = new Vector3(_lawn.x + t.x, _lawnY, _lawn.y + t.z);
            Vector3 lip = nest.at + nest.facing * RunPace;
            Vector3 eye = lip + Vector3.up * EyeUp;
            Vector3 toMeet = o - lip;
            toMeet.y = 0f;
            // The room faces from the lip toward the meet, level, turned by the spot's angle.
            Vector3 n = Quaternion.Euler(0f, t.y, 0f) * toMeet.normalized;
            Vector3 r = Vector3.Cross(Vector3.up, n).normalized;

            // LocalAt and WorldAt mirror LocalOf and W for the candidate frame, so nothing shared
            // is written before the spot passes. LocalAt drops height.
            Vector3 LocalAt(Vector3 world)
            {
                Vector3 rel = world - o;
                return new Vector3(Vector3.Dot(rel, r), 0f, Vector3.Dot(rel, n));
            }
            Vector3 WorldAt(Vector3 local)
            {
                return o + r * local.x + Vector3.up * (local.y + SlabTop) + n * local.z;
            }
            bool Man(Vector3 feet)
            {
                // A man counts as seen only when both his chest (1.3) and his head (1.68) are in
                // clear view.
                return Clear(eye, feet + Vector3.up * 1.3f) && Clear(eye, feet + Vector3.up * 1.68f);
            }

            // The terrace's corners stay inside the park.
            for (int i = 0; i < 4; i++)
            {
                // Corners at x ±11 and z LaneClear or 21.8 must keep 2 from the park's x edges and
                // 3 from its z edges.
                Vector3 p = WorldAt(new Vector3(i < 2 ? -11f : 11f, 0f, i % 2 == 0 ? LaneClear : 21.8f));
                if (p.x < _park.min.x + 2f || p.x > _park.max.x - 2f || p.z < _park.min.z + 3f || p.z > _park.max.z - 3f) return false;
            }

            // The drive doesn't cross the terrace.
            for (int i = 0; i < _loop.Count; i++)
            {
                // Each drive segment is sampled at five points, wrapping from the last point to
                // the first.
                Vector2 a = _loop[i], b = _loop[(i + 1) % _loop.Count];
                for (int k = 0; k < 5; k++)
                {
                    Vector2 v = Vector2.Lerp(a, b, k / 5f);
                    Vector3 l = LocalAt(new Vector3(v.x, 0f, v.y));
                    if (Mathf.Abs(l.x) < 12.2f && l.z > 0.3f && l.z < 23f) return false;
                }
            }

            // Nothing standing on the ground there, and no water.
            for (float x = -10f; x <= LeftFor; x += 2f)
                for (float z = BodyFor; z <= 21f; z += 2f)
                {
                    Vector3 p = o + r * x + n * z;
                    if (SwingWalkBlockers.Blocked(p.x * U, p.z * U, o.y * U, 4f, false) || SwingCentralPark.IsInPond(p.x * U, p.z * U)) return false;
                }

            // Well away from the subway's openings.
            IReadOnlyList<SwingSubway.Rect2> holes = SwingSubway.Holes;
            // Distance from a point QuickSees ahead to each hole rectangle, 0 inside it; 289 is 17
            // squared, so holes within 17 reject the spot.
            Vector3 mid = o + n * QuickSees;
            for (int i = 0; i < holes.Count; i++)
            {
                SwingSubway.Rect2 h = holes[i];
                float dx = Mathf.Max(h.x0 / U - mid.x, 0f, mid.x - h.x1 / U);
                float dz = Mathf.Max(h.z0 / U - mid.z, 0f, mid.z - h.z1 / U);
                if (dx * dx + dz * dz < 289f) return false;
            }

            // Nothing fixed overhead.
            int over = Physics.OverlapBoxNonAlloc(o + n * 12.2f + Vector3.up * 2.8f, new Vector3(10.2f, 2f, EaveZ), _over, Quaternion.LookRotation(n), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < over; i++)
                if (_over[i] != null && _over[i].attachedRigidbody == null) return false;

            // Where his car stops: the nearest point of the drive short of the terrace, with a clear walk to its front.
            float best = 30f;
            int stopAt = -1;
            Vector3 stop = o, way = r, stand = o, door = o, front = o;
            for (int i = 0; i < _loop.Count; i++)
            {
                Vector2 a = _loop[i], b = _loop[(i + 1) % _loop.Count];
                Vector3 along = new Vector3(b.x - a.x, 0f, b.y - a.y).normalized;
                for (int k = 0; k < 8; k++)
                {
                    Vector2 v = Vector2.Lerp(a, b, k / 8f);
                    Vector3 l = LocalAt(new Vector3(v.x, 0f, v.y));
                    float dist = new Vector2(l.x, l.z - 3f).magnitude;
                    // Drive points past 3.2 in local z lie beyond the terrace front and are
                    // skipped.
                    if (l.z > 3.2f || dist >= best) continue;

                    Vector3 g = Ground(v);
                    Vector3 side = Vector3.Cross(Vector3.up, along);
                    Vector3 back = o - g;
                    back.y = 0f;
                    // The side is flipped if needed so it faces the terrace.
                    if (Vector3.Dot(side, back) < 0f) side = -side;
                    Vector3 st = g + side * StepsOut;
                    st.y = SwingCityBoxes.StreetSurfaceHeightAt(st.x * U, st.z * U) / U;
                    // The front is on the terrace at z 2.3, level with the stand but held within
                    // ±7.5: a stand at local x 12 gives a front at 7.5.
                    Vector3 fr = WorldAt(new Vector3(Mathf.Clamp(LocalAt(st).x, -7.5f, 7.5f), 0f, 2.3f));
                    Vector3 from = st + Vector3.up * 1f;
                    Vector3 walk = fr + Vector3.up * 0.9f - from;
                    // He must fit, radius 0.32, along the walk from stand to front.
                    if (walk.magnitude > 0.05f && Physics.SphereCast(from, 0.32f, walk.normalized, out _, walk.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    Vector3 halfway = (fr - st) * 0.5f;
                    if (SwingWalkBlockers.Blocked((st.x + halfway.x) * U, (st.z + halfway.z) * U, o.y * U, 3f, false)) continue;

                    best = dist;
                    stopAt = i;
                    stop = g;
                    way = along;
                    stand = st;
                    front = fr;
                    // The door is DoorOut from the drive on the terrace side, set on the street.
                    door = g + side * DoorOut;
                    door.y = SwingCityBoxes.StreetSurfaceHeightAt(door.x * U, door.z * U) / U;
                }
            }
            if (stopAt < 0) return false;

            // The nest sees him wherever he stands.
            foreach (Vector3 mark in TerraceMarks)
                if (!Man(WorldAt(mark))) return false;
            if (!Man(WorldAt(TableMark)) || !Man(stand) || !Man(front) || !Man((stand + front) * 0.5f)) return false;

            // Shared state changes only once every check has passed.
            _o = o;
            _n = n;
            _r = r;
            _loopAt = stopAt;
            _stop = stop;
            _stopWay = way;
            _stand = stand;
            _door = door;
            _front = front;
            return true;
        }

        /// <summary>Lends the park's crown meshes colliders while spots are tried, so they block the sight lines.</summary>
        private void CrownsLent()
        {
            // Clears earlier loans first so colliders aren't stacked. Only non-empty meshes named
            // ParkCrowns that have no collider get one.
            CrownsBack();
            foreach (MeshFilter mf in SwingCentralPark.Root.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0 || !mf.name.StartsWith("ParkCrowns") || mf.GetComponent<Collider>() != null) continue;
                MeshCollider mc = mf.gameObject.AddComponent<MeshCollider>();
                mc.sharedMesh = mf.sharedMesh;
                _crowns.Add(mc);
            }
        }

        private void CrownsBack()
        {
            // Destroyed colliders already gone are skipped.
            foreach (MeshCollider c in _crowns)
                if (c != null) Destroy(c);
            _crowns.Clear();
        }

        /// <summary>A flat, open bit of roof near a point, with room to stand.</summary>
        private static bool RoofFooting(Vector3 at, out Vector3 footing)
        {
            // footing stays at the given point when this fails.
            footing = at;
            // The ray is cast down from 20 up. It must hit ground that is nearly flat (normal y at
            // least 0.9) and within 2.5 of the expected height.
            if (!Physics.Raycast(at + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 30f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                || hit.normal.y < 0.9f || Mathf.Abs(hit.point.y - at.y) > 2.5f) return false;

            // Level all round.
            for (int i = 0; i < 8; i++)
            {
                // Eight rays, 45° apart on a 2.3 ring, must each land within 0.25 of the centre's
                // height.
                Vector3 from = hit.point + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 2.3f + Vector3.up * 2.4f;
                if (!Physics.Raycast(from, Vector3.down, out RaycastHit ring, 3.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(ring.point.y - hit.point.y) > 0.25f) return false;
            }

            // A capsule from 0.9 to 2.1 up, radius 0.6, must be clear for a standing body.
            if (Physics.CheckCapsule(hit.point + Vector3.up * 0.9f, hit.point + Vector3.up * 2.1f, 0.6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return false;
            footing = hit.point;
            return true;
        }
    }
}
