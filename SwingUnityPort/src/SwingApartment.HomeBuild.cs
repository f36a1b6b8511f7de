/*
 * Builds one apartment flat as a stepwise iterator, yielding between stages so the caller can
 * spread the work over several resumes. Box descriptions are gathered first and then instantiated
 * under a new flat root, while shared fields temporarily point at that root, this flat and a fresh
 * furniture list. Obstacles and walls are then merged into the home-wide lists, the flat is
 * dressed, and its solids are swept and assembled. Doors are hung, and the matching static front
 * door is swapped for an openable one. Finally the flat is registered with its renderers, and the
 * shared fields are restored.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using System;
using System.Collections;
#pragma warning disable CS0649,CS0414

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        private sealed partial class HomeBuild
        {
            internal IEnumerable<int> BuildFlat(RoomFlat fl)
            {
                var boxes = new List<object>(512);
                foreach (int step in FlatBoxes(fl, boxes))
                    yield return step;

                Transform flatRoot = new GameObject("Flat" + fl.name + "~nomerge").transform;
                flatRoot.SetParent(geo, false);
                var flatFurn = new List<(Transform, float, float, float, float, float, float)>(boxes.Count);
                // AddBox and FlushFurniture work through these shared fields, so they are pointed
                // at this flat and reset only after the last step of the iterator runs.
                boxParent = flatRoot;
                boxFlat = fl;
                furnNow = flatFurn;
                foreach (object box in boxes)
                {
                    AddBox(box);
                    var d = (Dictionary<string, object>)box;
                    float h = F(d, "h", 0f) * Ft;
                    // The stored y is treated as the box centre, so subtracting half the height
                    // gives its bottom. For example, with hisBaseY 0, apronTop 0 and Ft 1, y 7 and
                    // h 10 give a bottom at 2 and a top at 12.
                    float y = F(d, "y", 0f) * Ft + apronTop - h * 0.5f;
                    // A box counts as a storey wall only if it starts at or below the lower mark
                    // and reaches at least the upper mark. In the example, the bottom of 2 is at
                    // or below 3.6315, but the top of 12 falls short of 12.105, so it is left out.
                    if (y <= hisBaseY + 3.6315f && y + h >= hisBaseY + 12.105f)
                        storeyWalls.Add(box);
                    yield return 0;
                }
                FlushFurniture(flatFurn);
                yield return 0;

                List<Vector4> obstacles = new List<Vector4>(fl.obstacles);
                // These are merged before the doorways are cleared, so the clearing also acts on
                // the merged home-wide obstacles.
                MergeBoxes(homeObstacles, obstacles, 3f);
                ClearDoorway(fl.frontX, fl.frontZ);
                foreach (Way door in fl.doors)
                    ClearDoorway(door.x, door.z);
                foreach (Way gap in fl.openings)
                    ClearDoorway(gap.x, gap.z);
                var walls = new List<Vector4>(fl.walls);
                MergeBoxes(homeWalls, walls, 1f);
                yield return 0;

                foreach (int step in DressApartment(flatRoot, fl.cx * Ft, fl.cz * Ft, homeBase, obstacles, walls, fl.furn, lights, rootSrc, fl.closet,
                                                    DressSeed(F(home, "x", 0f) * Ft, F(home, "z", 0f) * Ft)))
                    yield return step;

                float floorY = (rootSrc.y + homeBase) / U;
                foreach (int step in SwingFlatSolids.SweepSteps(flatRoot, floorY, floorY + story / U, true))
                    yield return step;
                // Applies the transform changes made during the sweep to the physics scene before
                // assembly reads it.
                Physics.SyncTransforms();
                foreach (int step in SwingFlatSolids.AssembleSteps(flatRoot, floorY, floorY + story / U))
                    yield return step;

                Material doorMat = _doorLook == null
                    ? Wood
                    : PlanMat((int)F(_doorLook, "c", 0f), 0.66f, 0f, 1f, false);
                foreach (Way door in fl.doors)
                {
                    // Without a door template, no flat doors are hung or added to the plan list.
                    if (_doorLook == null)
                        break;
                    // Each door gets its own copy of the template, so setting position,
                    // orientation and kind does not change the template or the other doors.
                    var look = new Dictionary<string, object>(_doorLook);
                    look["x"] = (double)door.x;
                    look["z"] = (double)door.z;
                    look["h"] = door.horiz ? 1d : 0d;
                    look["k"] = "openable";
                    planDoorList.Add(look);
                    HangDoor(look, door.x, door.z, door.horiz);
                }
                foreach (Way gap in fl.openings)
                    _flatOpenings.Add(gap);
                yield return 0;

                for (int s = 0; s < planDoorList.Count; s++)
                {
                    var plan = planDoorList[s] as Dictionary<string, object>;
                    // Only plan doors on the current home floor are considered, and a missing "fi"
                    // reads as -1, so those entries are skipped.
                    if (plan == null || (int)F(plan, "fi", -1f) != homeFloor)
                        continue;
                    string kind = S(plan, "k") ?? "";
                    if (kind != "static"
                        || Mathf.Abs(F(plan, "x", 0f) - fl.frontX) > 0.5f
                        || Mathf.Abs(F(plan, "z", 0f) - fl.frontZ) > 0.5f)
                        continue;
                    Transform leaf;
                    // Any closed leaf already hung for the static door is removed before the
                    // openable one is hung in its place.
                    if (shutLeaves.TryGetValue(plan, out leaf) && leaf != null)
                        UnityEngine.Object.Destroy(leaf.gameObject);
                    var open = new Dictionary<string, object>(plan);
                    open["k"] = "openable";
                    planDoorList[s] = open;
                    HangDoor(open, F(plan, "x", 0f), F(plan, "z", 0f), F(plan, "h", 0f) > 0.5f);
                    // Only the first static door within 0.5 of the front position on each axis is
                    // converted.
                    break;
                }
                wireStorey(hisBaseY, fl);
                var renderers = new List<Renderer>(flatRoot.GetComponentsInChildren<MeshRenderer>(true));
                // The flat is registered at its centre, raised 12.105 above homeBase and mapped to
                // world space through geo, together with every mesh renderer under the root,
                // including inactive ones.
                _flatRunner.Add(fl.rooms, geo.TransformPoint(new Vector3(fl.cx * Ft, homeBase + 12.105f, fl.cz * Ft) / U), renderers);
                boxParent = geo;
                boxFlat = null;
                furnNow = furn;
            }
        }
    }
}
