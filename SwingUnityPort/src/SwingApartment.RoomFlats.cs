/*
 * Maps plan coordinates in feet to world positions through a shared yaw, and reworks the building
 * plan so the storey below the home floor can be walked through. It also defines a set of extra
 * flats and builds each one lazily from the enumerator that `_flatSteps` returns for it.
 * PrepareRoomFlats resets every build field and rebuilds `_roomFlats`. OpenFlatFor then either
 * queues a flat or builds it at once. TickFlatBuild starts the next queued flat and advances it a
 * step at a time under a time budget per call. StepFlatBuild marks the flat Open or Failed and
 * clears the current build, so only one flat is ever building.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>
        /// Returns false with a zero vector unless the location, readiness and plan are all
        /// present. Plan x and z are scaled by Ft and turned by YawXZ before being offset from
        /// `_location`. Height is the root plus PlanApron plus the scaled y, and the whole sum is
        /// divided by U.
        /// </summary>
        public static bool PlanWorld (float xFt, float yFt, float zFt, out Vector3 world) {
            world = Vector3.zero;
            if (!_located || !Ready || !HasPlan) return false;
            float bx = xFt * Ft, bz = zFt * Ft;
            YawXZ(ref bx, ref bz);
            world = new Vector3(_location.x + bx, _rootY + PlanApron + yFt * Ft, _location.z + bz) / U;
            return true;
        }

        /// <summary>
        /// Uses the same yaw as PlanWorld but without scaling, since only the direction survives
        /// normalising. A zero input such as (0, 0) falls below the 1e-6 check and yields
        /// Vector3.forward.
        /// </summary>
        public static Vector3 PlanDir (float dxFt, float dzFt) {
            float bx = dxFt, bz = dzFt;
            YawXZ(ref bx, ref bz);
            var d = new Vector3(bx, 0, bz);
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
        }

        /// <summary>
        /// Storey 2 with upFt 3 asks PlanWorld for a height of 2·StoreyFt + 3 feet.
        /// </summary>
        public static bool StoreyWorld (int storey, float xFt, float upFt, float zFt, out Vector3 world) {
            return PlanWorld(xFt, storey * StoreyFt + upFt, zFt, out world);
        }

        /// <summary>
        /// Makes three passes over the original boxes: find panes on the storey below, cut opaque
        /// outer walls there with CutPanes, then copy thin home-floor partitions down one storey.
        /// The plan's box list is replaced only when at least one pane is found.
        /// </summary>
        static void OpenBelowFlat (Dictionary<string, object> plan) {
            // The inequalities are strict, so a box whose centre lies exactly on a bound is
            // excluded.
            bool InHers (Dictionary<string, object> x) {
                float x0 = F(x, "x"), z0 = F(x, "z");
                return x0 > BelowFlatMinX && x0 < BelowFlatMaxX && z0 > BelowFlatMinZ && z0 < BelowFlatMaxZ;
            }
            // The key holds centre and footprint to one decimal but no height or y, so any box
            // below with the same footprint counts as a match.
            string Key (Dictionary<string, object> x) {
                return string.Format("{0:0.0},{1:0.0},{2:0.0},{3:0.0}", F(x,"x"), F(x,"z"), F(x,"w"), F(x,"d"));
            }
            var boxes = L(plan, "boxes");
            var bb = D(plan, "bounds");
            int hf = (int)F(plan, "homeFloor", -1);
            float story = F(plan, "storyFt", 10.3f);
            // A missing homeFloor defaults to -1, so nothing changes. hf must be at least 2, which
            // keeps the storey below at 1 or higher.
            if (boxes == null || bb == null || hf < 2 || story <= 0) return;
            int bf = hf - 1;
            float minX = F(bb, "minX"), maxX = F(bb, "maxX"), minZ = F(bb, "minZ"), maxZ = F(bb, "maxZ");
            // A box counts as outer when its inner face lies within PlanApron of a bounds edge.
            // For example, with z = 39 and d = 2 the near face is 38, so the box is outer on the
            // +Z side once 38 ≥ maxZ − PlanApron.
            bool Outer (Dictionary<string, object> x) {
                float px = F(x, "x"), pz = F(x, "z"), hw = F(x, "w") * 0.5f, hd = F(x, "d") * 0.5f;
                return pz - hd >= maxZ - PlanApron || pz + hd <= minZ + PlanApron
                    || px - hw >= maxX - PlanApron || px + hw <= minX + PlanApron;
            }
            // With story 10.3, y = 25 gives floor(2.43) = 2.
            int Storey (Dictionary<string, object> x) { return Mathf.FloorToInt(F(x, "y") / story); }

            var panes = new List<Dictionary<string, object>>();
            foreach (var o in boxes) {
                if (!(o is Dictionary<string, object> x) || Storey(x) != bf) continue;
                // A missing "o" defaults to 1, so boxes without it never qualify as panes. Panes
                // must also be taller than 2, outer and inside the rectangle.
                if (F(x, "o", 1f) >= 0.999f || F(x, "h") <= 2 || !Outer(x) || !InHers(x)) continue;
                panes.Add(x);
            }
            if (panes.Count == 0) return;
            // The extra capacity of 16 leaves room for walls that split into several pieces.
            var kept = new List<object>(boxes.Count + 16);
            int cut = 0, pieces = 0;
            foreach (var o in boxes) {
                // Only opaque outer walls on the lower storey reach CutPanes. These need h ≥ 1, f
                // < 0.5 and a footprint at least 0.4 thick. Every other box is kept as it is, in
                // its original order.
                if (!(o is Dictionary<string, object> x) || Storey(x) != bf
                    || F(x, "o", 1f) < 0.999f || F(x, "h") < 1 || F(x, "f") >= 0.5f || !Outer(x)
                    || Mathf.Min(F(x, "w"), F(x, "d")) < 0.4f) { kept.Add(o); continue; }
                var left = CutPanes(x, panes);
                // A wall counts as cut when CutPanes returns anything but that same single box.
                // The returned list may be empty, which adds zero pieces.
                if (left.Count != 1 || !ReferenceEquals(left[0], x)) { cut++; pieces += left.Count; }
                kept.AddRange(left);
            }
            int added = 0;
            var below = new HashSet<string>();
            // Keys come from the uncut boxes, so the lower storey's walls as they stood before
            // cutting still block duplicate copies.
            foreach (var o in boxes) if (o is Dictionary<string, object> x && Storey(x) == bf) below.Add(Key(x));
            foreach (var o in boxes) {
                if (!(o is Dictionary<string, object> x) || Storey(x) != hf) continue;
                if (F(x, "f") > 0.5f || Outer(x) || !InHers(x)) continue;
                // Partitions to copy must be at least 7 tall, at most 0.7 thick and opaque. They
                // must also be non-furniture, not outer, and inside the rectangle.
                if (F(x, "h") < 7f || Mathf.Min(F(x, "w"), F(x, "d")) > 0.7f || F(x, "o", 1f) < 0.999f) continue;
                if (below.Contains(Key(x))) continue;       // the building already draws it — exactly once
                // This is a shallow copy with only y changed. For example, y 30.9 with story 10.3
                // becomes 20.6, stored as a double.
                var dn = new Dictionary<string, object>(x);
                dn["y"] = (double)(F(x, "y") - story);
                kept.Add(dn); added++;
            }
            // Kept boxes stay in their original order with cut pieces in place of each wall, and
            // the copied partitions are appended at the end.
            plan["boxes"] = kept;
            Debug.Log($"[SWING] apartment · the storey under his walked whole; her flat's {panes.Count} windows cut through {cut} walls ({pieces} pieces), his {added} partitions copied down to hers");
        }

        static bool HerDoor (List<object> doors, Dictionary<string, object> dd, int homeFloor) {
            // The door must sit on floor homeFloor − 1 after "fi" is truncated to int. For
            // example, with homeFloor 4, an "fi" of 3.4 still counts.
            if (doors == null || homeFloor < 2 || (int)F(dd, "fi", 0f) != homeFloor - 1) return false;
            foreach (var o in doors) {
                if (!(o is Dictionary<string, object> d) || (int)F(d, "fi", 0f) != homeFloor) continue;
                if (S(d, "k") != "openable") continue;
                // Matches an openable home-floor door within 0.5 in both x and z, so a door
                // directly above this one qualifies.
                if (Mathf.Abs(F(d, "x") - F(dd, "x")) < 0.5f && Mathf.Abs(F(d, "z") - F(dd, "z")) < 0.5f) return true;
            }
            return false;
        }

        static bool BelowBand (float fi, int homeFloor) {
            // With homeFloor 4 the band is (2.95, 3.45], so 3.0 passes and 3.5 does not.
            return homeFloor >= 2 && fi > homeFloor - 1.05f && fi <= homeFloor - 0.55f;
        }
        public static void WantRoomFlats () => _flatsWanted = true;

        /// <summary>
        /// Only clears the wish. The step function and any built flats stay, and the return value
        /// reports whether they exist.
        /// </summary>
        public static bool ForgetRoomFlats () {
            _flatsWanted = false;
            return _flatSteps != null;
        }

        /// <summary>
        /// Index 0 is always the home, so without a step function the count is just 1.
        /// </summary>
        public static int RoomFlatCount => _flatSteps == null ? 1 : _roomFlats.Count + 1;

        public static void FlatOf (int id, out int flat, out int lap) {
            // Ids start at 1, and anything below 1 is treated as 1. With a count of 4, id 3 gives
            // flat 2 on lap 0, and id 5 gives flat 0 on lap 1.
            int n = Mathf.Max(0, id - 1), c = RoomFlatCount;
            flat = n % c; lap = n / c;
        }

        public static void OpenFlatFor (int id, bool now) {
            if (_flatSteps == null) return;
            FlatOf(id, out int flat, out _);
            if (flat == 0) return;                 // her own home
            var fl = _roomFlats[flat - 1];
            if (fl.state == FlatState.Open || fl.state == FlatState.Failed) return;
            if (now) {
                // Only one enumerator can run, so any build in progress is run to completion
                // first. That build may have been this same flat, hence the second state check.
                FinishFlatBuild();
                if (fl.state == FlatState.Open || fl.state == FlatState.Failed) return;
                _flatQueue.Remove(fl);
                StartFlatBuild(fl);
                FinishFlatBuild();
            } else if (fl.state == FlatState.Shut) {
                fl.state = FlatState.Waiting;
                _flatQueue.Add(fl);
            }
        }

        /// <summary>
        /// Overwrites `_flatBuilding` without checking it, so callers must first finish or have no
        /// build in progress. Resetting the clock makes the logged time cover only this flat.
        /// </summary>
        static void StartFlatBuild (RoomFlat fl) {
            fl.state = FlatState.Building;
            _flatBuildingFor = fl;
            _flatBuilding = _flatSteps(fl).GetEnumerator();
            _flatClock.Reset(); _flatBuildFrames = 0;
        }

        static void FinishFlatBuild () {
            if (_flatBuilding == null) return;
            // Starting and stopping the clock around the loop lets a synchronous finish add onto
            // time already spent over earlier ticks.
            _flatClock.Start();
            while (StepFlatBuild()) { }
            _flatClock.Stop();
        }

        /// <summary>
        /// Returns true while steps remain. On the last step the flat is marked Open and logged. An
        /// exception from any step marks it Failed. Both endings clear the current build and return
        /// false.
        /// </summary>
        static bool StepFlatBuild () {
            try {
                if (_flatBuilding.MoveNext()) return true;
                var done = _flatBuildingFor;
                done.state = FlatState.Open;
                int open = 1;                      // her home counts
                foreach (var q in _roomFlats) if (q.state == FlatState.Open) open++;
                Debug.Log($"[SWING] apartment · flat {done.name} open: {open} of {_roomFlats.Count + 1} on his storey, " +
                    $"{done.boxes} pieces of plan, " +
                    $"{_flatClock.Elapsed.TotalMilliseconds:0.0} ms over {Mathf.Max(1, _flatBuildFrames)} frame{(_flatBuildFrames > 1 ? "s" : "")}.");
            } catch (Exception e) {
                Debug.LogException(e);
                Debug.LogWarning($"[SWING] apartment · flat {_flatBuildingFor.name} couldn't be finished: its door stays shut");
                _flatBuildingFor.state = FlatState.Failed;
            }
            _flatBuilding = null; _flatBuildingFor = null;
            return false;
        }

        internal static void TickFlatBuild (Transform tower, Vector3 hisFeet) {
            if (_flatBuilding == null) {
                if (_flatQueue.Count == 0) return;
                // the next waiting flat, unless he is standing in it
                var hereT = tower.InverseTransformPoint(hisFeet) * U;
                // This only applies when the point is within 29.052 plan units of `_flatFloorSrc`
                // vertically. A flat that Holds the position is skipped until the next tick.
                bool onBand = Mathf.Abs(hereT.y - _flatFloorSrc) < 29.052f;
                for (int i = 0; i < _flatQueue.Count; i++) {
                    var fl = _flatQueue[i];
                    if (onBand && fl.Holds(hereT.x / Ft, hereT.z / Ft)) continue;
                    _flatQueue.RemoveAt(i);
                    StartFlatBuild(fl);
                    break;
                }
                // If every queued flat was skipped, nothing starts this tick.
                if (_flatBuilding == null) return;
            }
            // The budget is about 2 ms measured from this call's start. The do-while always runs
            // one step, even when that step alone exceeds the budget.
            double spent = _flatClock.Elapsed.TotalMilliseconds;
            _flatBuildFrames++;
            _flatClock.Start();
            do {
                if (!StepFlatBuild()) break;
            } while (_flatClock.Elapsed.TotalMilliseconds - spent < 2);
            _flatClock.Stop();
        }

        static void NewRoomFlats () {
            // List order sets the flat index used by FlatOf and RoomFlatSpot, so 46D is flat 1,
            // 46A is flat 2 and 46B is flat 3.
            _roomFlats.Clear();
            // RoomFlatSpot reads each spot as (stand x, stand z, look x, look z) in plan feet,
            // using one spot per lap in turn.
            var a = new RoomFlat {
                name = "46D", no = 1,
                x0 = 4f, x1 = 56f, z0 = 6f, z1 = 42f,
                frontX = 14f, frontZ = 6f,
                cx = 26f, cz = 24f,
                closet = new Vector2(-_closetSpotFt.x, _closetSpotFt.y),
                mirrorsHisWalls = true,
                spots = new[] { new Vector4(27, 18, 16, 30), new Vector4(38, 33.5f, 47, 27), new Vector4(9.5f, 24.5f, 20, 26) },
                doors = new[] { new Way(38, BathDoorZ, true), new Way(30, 24, false), new Way(18, 14, true) },
                openings = new[] { new Way(54, BathDoorZ, true) },
                pieces = new[] {
                    new Piece(SrcWestHalf, true),
                    new Piece(SrcRunner, true),
                    new Piece(SrcFridge, false, 90,-2f,9.95f), new Piece(SrcStove, false, 90,-2f,9.95f),
                    new Piece(SrcSink, false, 90,-2f,9.95f), new Piece(SrcCounter, false, 90,-2f,9.95f),
                    new Piece(SrcIsland, false, 90,-3.5f,17f), new Piece(SrcStools, false, 90,-3.5f,16.1f),
                    new Piece(SrcTable, true, 0,3.4f,0), new Piece(SrcChairW, true, 0,3.4f,0), new Piece(SrcChairE, true, 0,3.4f,0),
                    new Piece(SrcChairS, true, 0,3.4f,0), new Piece(SrcChairN, true, 0,3.4f,0),
                    new Piece(SrcSideboard, true, 0,7.3f,11),
                },
            };
            _roomFlats.Add(a);
            var b = new RoomFlat {
                name = "46A", no = 2,
                x0 = 32, x1 = 56, z0 = -42, z1 = 6f, frontX = 32, frontZ = -8,
                cx = 50, cz = -9,
                closet = new Vector2(36.05f, BedWallOld),
                spots = new[] { new Vector4(50, -8, 50, -16), new Vector4(38, -32.5f, 47, -33f), new Vector4(46.5f, 0.5f, 38, 1) },
                runs = new[] { new Run(true, -28f, 32, 56, new[]{ 34f, 38.2f, 54f }),
                               new Run(true, -16.5f, 36, 56, new float[0]),
                               new Run(false, 36, -28, -10, new float[0]),
                               new Run(false, 44, -28, -10, new float[0]),
                               new Run(true, -10, 36, 44f, new[]{ 40f }) },
                doors = new[] { new Way(34, -28, true), new Way(38.2f, -28, true), new Way(40, -10, true) },
                openings = new[] { new Way(54, -28, true) },
                fixtures = new[] { new Vector2(34, -19) },
                pieces = new[] {
                    new Piece(SrcBed, false, 180,0,-6), new Piece(SrcBench, false, 180,2,-8.72f), new Piece(SrcBedRug, false, 0,92,-72.1f),
                    new Piece(SrcRoomChair, false, 180), new Piece(SrcDresser, false, 180), new Piece(SrcCloset, true, 0,2.05f,-66),
                    new Piece(SrcDeskTop, false, 0,66.7f,-48.4f), new Piece(SrcDeskChair, false, 0,66.7f,-48.4f),
                    new Piece(SrcBath, false, 180,0,-10),
                    new Piece(SrcDressing, true, 180,79.4f,-9.8f), new Piece(SrcPowder, false, 0,59.35f,-22.5f),
                    new Piece(SrcSink, true, 180,40.2f,12), new Piece(SrcStove, true, 180,40.2f,12), new Piece(SrcFridge, true, 180,40.2f,12),
                    new Piece(SrcCounter, false, 90,25.4f,-9.6f),
                    new Piece(SrcIsland, true, 180,BelowFlatMaxZ,14), new Piece(SrcStools, true, 180,44.5f,14),
                    new Piece(SrcRunner, false, 90,24.35f,-22), new Piece(SrcLivingCore, false, 270,82,12.72f),
                    new Piece(SrcArmchairN, false, 270,85.68f,11.7f), new Piece(SrcArmchairS, false, 270,78.28f,11.7f),
                    new Piece(SrcSideTable, false, 270,69.3f,12.72f),
                    new Piece(SrcTable, false, 0,56,-28.2f), new Piece(SrcChairW, false, 0,56,-28.2f),
                    new Piece(SrcChairE, false, 0,56,-28.2f), new Piece(SrcChairS, false, 0,56,-28.2f),
                    new Piece(SrcBookcase, false, 180,21.16f,8.3f),
                },
            };
            _roomFlats.Add(b);
            // This flat's spots and closet are the previous flat's with x negated. Its pieces
            // likewise mostly carry negated offsets.
            var c = new RoomFlat {
                name = "46B", no = 3,
                x0 = -56, x1 = -28f, z0 = -42, z1 = 6f, frontX = -28f, frontZ = -8,
                cx = -50, cz = -9,
                closet = new Vector2(-32.05f, BedWallOld),
                spots = new[] { new Vector4(-50, -8, -50, -16), new Vector4(BedWallOld, -33, -47, -33), new Vector4(-46.5f, 0.5f, -38, 1) },
                runs = new[] { new Run(true, -28f, -56, -28f, new[]{ BathDoorX, -38.2f, -34f }),
                               new Run(true, -16.5f, -56, BedWallOld, new float[0]),
                               new Run(false, BedWallOld, -28, -10, new float[0]),
                               new Run(false, -44, -28, -10, new float[0]),
                               new Run(true, -10, -44, BedWallOld, new[]{ -38f }) },
                doors = new[] { new Way(-38.2f, -28, true), new Way(-34, -28, true), new Way(-38, -10, true) },
                openings = new[] { new Way(BathDoorX, -28, true) },
                pieces = new[] {
                    new Piece(SrcBed, true, 180,0,-6), new Piece(SrcBench, true, 180,-2,-8.72f), new Piece(SrcBedRug, false, 0,0,-72.1f),
                    new Piece(SrcRoomChair, true, 180), new Piece(SrcDresser, true, 180), new Piece(SrcCloset, false, 0,1.95f,-66),
                    new Piece(SrcBath, true, 180,0,-10),
                    new Piece(SrcDressing, false, 180,-79.4f,-9.8f), new Piece(SrcPowder, true, 0,-59.35f,-22.5f),
                    new Piece(SrcCounter, false, 180,-40.4f,12), new Piece(SrcSink, false, 180,-40.4f,12),
                    new Piece(SrcStove, false, 180,-40.4f,12), new Piece(SrcFridge, false, 180,-40.4f,12),
                    new Piece(SrcIsland, false, 180,-38,14), new Piece(SrcStools, false, 180,-40,14),
                    new Piece(SrcRunner, true, 270,-20.35f,-22), new Piece(SrcLivingCore, true, 90,-82,12.72f),
                    new Piece(SrcArmchairN, true, 90,-85.68f,11.7f), new Piece(SrcArmchairS, true, 90,-78.28f,11.7f),
                    new Piece(SrcSideTable, true, 90,-69.3f,12.72f),
                    new Piece(SrcTable, true, 0,-56,-28.2f), new Piece(SrcChairW, true, 0,-56,-28.2f),
                    new Piece(SrcChairE, true, 0,-56,-28.2f), new Piece(SrcChairS, true, 0,-56,-28.2f),
                    new Piece(SrcBookcase, true, 180,-21.16f,8.3f),
                    new Piece(SrcDeskTop, false, 270, -21.52f,6.4f),
                    new Piece(SrcDeskChair, false, 270, -19.75f,6.4f),
                    new Piece(SrcSideboard, false, 0, -31.25f,-42.4f),
                },
            };
            _roomFlats.Add(c);
        }

        /// <summary>
        /// Works on a copy, so the source box is unchanged. The "q" entry is rewritten only when
        /// the turn is not a plain multiple of PlanYaw.
        /// </summary>
        static Dictionary<string, object> MovedBox (Dictionary<string, object> b, bool mirror, int yaw, float tx, float tz) {
            var n = new Dictionary<string, object>(b);
            float x = F(b, "x"); float z = F(b, "z");
            if (mirror) x = -x;
            // Normalises negative yaws, so −90 becomes 270. At 90 the position maps to (z + tx, −x
            // + tz).
            int s = ((yaw % 360) + 360) % 360;
            float cs = s == 0 ? 1 : s == 180 ? -1 : 0, sn = s == 90 ? 1 : s == 270 ? -1 : 0;
            n["x"] = (double)(x * cs + z * sn + tx);
            n["z"] = (double)(-x * sn + z * cs + tz);
            var qv = L(b, "q");
            var q = (qv != null && qv.Count == 4) ? new Quaternion(F(qv[0]), F(qv[1]), F(qv[2]), F(qv[3])) : Quaternion.identity;
            // Mirroring x flips the y and z quaternion components, and the yaw is then applied on
            // the left.
            if (mirror) q = new Quaternion(q.x, -q.y, -q.z, q.w);       // mirror-and-yaw: Ry(s)·M·q
            q = Quaternion.Euler(0, s, 0) * q;
            n.Remove("q");
            bool axis = Mathf.Abs(q.x) < 0.01f && Mathf.Abs(q.z) < 0.01f;
            if (axis) {
                float deg = 2f * Mathf.Atan2(q.y, q.w) * Mathf.Rad2Deg;
                int sx = Mathf.RoundToInt(deg / PlanYaw);
                // A pure y-rotation within 1° of a multiple of PlanYaw is baked in. The "q" entry
                // is dropped, and an odd multiple swaps w and d.
                if (Mathf.Abs(deg - PlanYaw * sx) < 1) {
                    if (sx % 2 != 0) { n["w"] = (double)F(b, "d"); n["d"] = (double)F(b, "w"); }
                    return n;
                }
            }
            n["q"] = new List<object>{ (double)q.x, (double)q.y, (double)q.z, (double)q.w };
            return n;
        }

        /// <summary>
        /// Rebuilds the flats and clears every queue, build and look field before scanning. It then
        /// records the home floor's height, hf·story, along with the source floor value.
        /// </summary>
        static void PrepareRoomFlats (Dictionary<string, object> plan, List<object> boxes, List<object> doors, float floorSrc) {
            NewRoomFlats();
            _flatQueue.Clear(); _flatOpenings.Clear(); _flatBuilding = null; _flatBuildingFor = null;
            _hisFurn.Clear(); _hisShell.Clear(); _fittingLook = null; _doorLook = null;
            int hf = (int)F(plan, "homeFloor", -1);
            float story = F(plan, "storyFt", 10.3f);
            _flatFloorFt = hf * story;
            _flatFloorSrc = floorSrc;
            // his storey: furniture, the fitting room and the shell strips
            foreach (var o in boxes) {
                if (!(o is Dictionary<string, object> x)) continue;
                if (Mathf.FloorToInt(F(x, "y") / story) != hf) continue;
                float wx = F(x, "x"), wz = F(x, "z");
                // The checks run in order: furniture, then the first "e" box, then opacity. A box
                // caught by an earlier check is never tested by a later one.
                if (F(x, "f") > 0.5f) { _hisFurn.Add((x, wx, wz)); continue; }
                if (F(x, "e") > 0.5f) { if (_fittingLook == null) _fittingLook = x; continue; }
                if (F(x, "o", 1f) < 0.999f) continue;
                // The shell takes only opaque boxes whose centre lies inside this fixed rectangle
                // and whose thinner side is at most 4.
                if (wx <= -55.5f || wx >= 3.6f || wz <= 6.6f || wz >= 41.4f) continue;
                if (Mathf.Min(F(x, "w"), F(x, "d")) > 4f) continue;
                _hisShell.Add(x);
            }
            foreach (var o in doors) {
                if (!(o is Dictionary<string, object> d) || (int)F(d, "fi", -1f) != hf) continue;
                if (S(d, "k") != "openable") continue;
                // Keeps only the first openable door found on the home floor.
                _doorLook = d;
                break;
            }
        }

        static void WallRun (Run run, System.Action<Dictionary<string, object>> add) {
            // Centres each box at `mid` along the run and at `run.at` across it. Length runs along
            // the run's axis and the thickness runs across it, both offset from `_flatFloorFt`.
            void Part (int rgb, bool solid, float lo, float hi, float y0, float y1, float th) {
                float len = hi - lo, mid = 0.5f * (lo + hi);
                add(PlanBox(rgb, 0.72f, 0, run.alongX ? mid : run.at, _flatFloorFt + 0.5f * (y0 + y1),
                    run.alongX ? run.at : mid, run.alongX ? len : th, y1 - y0, run.alongX ? th : len, solid));
            }
            void Length (float lo, float hi) {                 // a walkable run, minus any doorways in it
                if (hi - lo < 0.01f) return;
                // The wall body runs from −0.28 to WallHFt. The two white strips, 0.6 thick, sit
                // at the floor and the ceiling.
                Part(0xF2EFE7, true, lo, hi, -0.28f, WallHFt, 0.5f);
                Part(0xFFFFFF, false, lo, hi, 0, 0.2f, 0.6f);
                Part(0xFFFFFF, false, lo, hi, 9.86f, WallHFt, 0.6f);
            }
            float at = run.from;
            // Doors are walked in list order, and each carves a 3.5-wide gap. For example, a run
            // from 32 with a door at 34 yields a 0.25-long wall, and the next wall resumes at
            // 35.75.
            foreach (var d in run.doorsAt) {
                Length(at, d - 1.75f); at = d + 1.75f;
                Part(0xF2EFE7, true, d - 1.75f, d + 1.75f, DoorHFt, WallHFt, 0.5f);      // the lintel over the door
                // The jambs are 0.2 wide on each side, and they and the head strip rise to 7.7.
                Part(0xFFFFFF, false, d - 1.95f, d - 1.75f, 0, 7.7f, 0.64f);
                Part(0xFFFFFF, false, d + 1.75f, d + 1.95f, 0, 7.7f, 0.64f);
                Part(0xFFFFFF, false, d - 1.95f, d + 1.95f, DoorHFt, 7.7f, 0.64f);
            }
            Length(at, run.to);
        }

        // Renderers on his storey that stand inside the other wing's footprint.
        static List<UnityEngine.Renderer> HisFlatsRenderers (Transform geo, float floorSrc) {
            var list = new List<UnityEngine.Renderer>(1024);
            // The true argument includes inactive children. Each bounds centre is taken into geo
            // space and multiplied by U before the band test.
            foreach (var r in geo.GetComponentsInChildren<MeshRenderer>(true)) {
                Vector3 from = geo.InverseTransformPoint(r.bounds.center) * U;
                // Keeps only centres within a 22.9995-high band starting at floorSrc, then applies
                // the footprint rectangle in feet.
                if (from.y < floorSrc || from.y > floorSrc + 22.9995f) continue;
                float x = from.x / Ft, z = from.z / Ft;
                if (x <= -55.7f || x >= 3.7f || z <= 6.3f || z >= 41.7f) continue;
                list.Add(r);
            }
            return list;
        }

        // Where to stand and where to look for a given flat and lap.
        public static bool RoomFlatSpot (int flat, int lap, out Vector3 at, out Vector3 look, out string name) {
            at = look = Vector3.zero; name = "";
            // Fails with zeroed outputs when not ready, when SpawnSource is zero, or when flat is
            // outside 0 to RoomFlatCount − 1.
            if (!Ready || !HasPlan || SpawnSource == Vector3.zero || flat < 0 || flat >= RoomFlatCount) return false;
            var spots = flat == 0 ? HisSpots : _roomFlats[flat - 1].spots;
            // Flat 0 takes its name from the plan's home entry, falling back to "46C".
            name = flat == 0 ? (S(D(Plan, "home"), "name") ?? "46C") : _roomFlats[flat - 1].name;
            // Laps cycle through the spots, so lap 4 with three spots uses spot 1.
            int k = lap % spots.Length; var s = spots[k];
            Vector3 World (float xFt, float zFt) {
                float wx = xFt * Ft, wz = zFt * Ft;
                YawXZ(ref wx, ref wz);
                // Every spot takes SpawnSource's height, so standing and looking points share one
                // level.
                return new Vector3(_location.x + wx, SpawnSource.y, _location.z + wz) / U;
            }
            // Flat 0's first spot stands at SpawnSource itself rather than at a point mapped from
            // the plan.
            at = flat == 0 && k == 0 ? SpawnSource / U : World(s.x, s.y);
            look = World(s.z, s.w);
            return true;
        }
    }
}
