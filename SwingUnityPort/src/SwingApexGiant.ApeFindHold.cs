/*
 * Searches the world around one hand for the best point the ape can grab next, under a per-frame
 * time budget. ApeFindHold fills a HoldSearch with the inputs and predicted body motion. It then
 * feeds candidates to search.Consider from several sources in turn: wall probing beside the hand
 * (airborne only), a fan of rays or ApeStreetFaces, city boxes, street lamps, signs and trees.
 * Consider keeps the leading hold in b0 and a fallback in bFar. ApeSearchMay gates each call by
 * count and elapsed time, and search.Over is checked between stages so a slow search returns what
 * it has. Wall probing also leaves stride and across state in fields for later searches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        /// <summary>Finds the best hold the given hand can reach: faces and ledges along the wall beside it, the face
        /// across a gap, the fan of rays ahead, box corners and perch poles, lamps, signs and trees.</summary>
        bool ApeFindHold(int side, Vector3 from, Vector3 ahead, float reach, bool fromGround, out ApeHoldAt best)
        {
            // Wall frame shared by reference with search.FaceAt: fn is the flat wall normal, along
            // the run of the wall in the travel direction, lineP the hand pressed onto the wall
            // plane, and lowY a height offset.
            FaceLine line = default;
            HoldSearch search = new HoldSearch();
            search.owner = this;
            search.from = from;
            search.reach = reach;
            search.ahead = ahead;
            search.fromGround = fromGround;
            search.side = side;
            // Both result slots start at the lowest float score, so the first hold that is
            // considered has nothing to beat. any and anyFar record whether either slot was
            // filled.
            search.b0 = new ApeHoldAt { score = float.MinValue };
            search.any = false;
            search.bFar = new ApeHoldAt { score = float.MinValue };
            search.anyFar = false;
            // The out parameter is assigned before the early return below, so a refused search
            // still hands back the empty hold.
            best = search.b0;
            // May refuse for the frame's budget or for non-finite input; on success reach is also
            // capped at 120.
            if (!ApeSearchMay(search.from, ref search.reach))
                return false;
            // Start timestamp for both the in-search deadline and the per-frame total charged by
            // ApeSearchSpent.
            search.t0 = Stopwatch.GetTimestamp();
            search.mask = EnvMask;
            Camera cam = UnityEngine.Camera.main;
            SwingWebSystem web = ApeWeb;
            // Without a main camera the aim ray starts 10 units behind the hand and points along
            // ahead.
            search.aim = cam ? cam.ViewportPointToRay(new Vector3(0.5f, web ? web.aimViewportY : 0.55f, 0f)) : new Ray(search.from - search.ahead * 10f, search.ahead);
            // Horizontal right of the heading; side 0 later uses its negative as the left.
            search.right = Vector3.Cross(Vector3.up, search.ahead).normalized;
            search.hang = ApeHangLen;
            float rigY = _rig ? _rig.transform.position.y : search.from.y;
            // Lowest useful hold height. From the ground it is 0.78 hang above the rig, otherwise
            // 0.35 reach below the hand. With hang 2 and rig at y 0, minY is 1.56 and wantY is
            // 1.76.
            search.minY = search.fromGround ? rigY + 0.78f * search.hang : search.from.y - 0.35f * search.reach;
            float wantY = search.fromGround ? rigY + 0.88f * search.hang : search.from.y + SwallowFor * search.reach;
            search.vel = _rb ? _rb.linearVelocity : Vector3.zero;
            // Where the body is expected to be ApeReachFor seconds from now, moving at its current
            // velocity.
            search.bodyAt = _rb ? _rb.position + search.vel * ApeReachFor : search.from;
            search.vm = search.vel.magnitude;
            search.gSw = Mathf.Max(5f, _motor ? _motor.gravity : G);
            // Stride state is only set again inside the wall branch, so it is cleared on every
            // search.
            _apeStrideOn = false;

            // Wall probing beside the hand runs only while airborne.
            if (!search.fromGround)
            {
                // dir -1 probes the left of the heading and +1 the right.
                for (int dir = -1; dir <= 1; dir += 2)
                {
                    RaycastHit wall;
                    // A direct sideways ray from the hand counts only if the surface is near
                    // vertical, with |normal.y| no more than SwallowFor.
                    bool found = Physics.Raycast(search.from, search.right * dir, out wall, search.reach, search.mask, QueryTriggerInteraction.Ignore)
                                 && Mathf.Abs(wall.normal.y) <= SwallowFor;
                    // Fallback: up to eight rays, each 0.2 hang further ahead of the predicted
                    // body. Each starts reach out on the far side and casts 2·reach + 0.5·hang
                    // across. The wall must face mostly sideways, with its flat normal more than
                    // 60 degrees from ahead. Step 3 probes 0.6 hang ahead.
                    for (int step = 1; step < 9 && !found; step++)
                        found = Physics.Raycast(search.bodyAt + Vector3.up * (0.25f * ApeS) + search.ahead * (step * 0.2f * search.hang) - search.right * (dir * search.reach),
                                                search.right * dir, out wall, 2f * search.reach + 0.5f * search.hang, search.mask, QueryTriggerInteraction.Ignore)
                                && Mathf.Abs(wall.normal.y) <= SwallowFor
                                && Mathf.Abs(Vector3.Dot(FlatV(wall.normal).normalized, search.ahead)) < 0.5f;
                    if (!found)
                        continue;

                    line.fn = FlatV(wall.normal).normalized;
                    // The heading projected onto the wall plane and flattened. If it is shorter
                    // than 0.2, the ape is heading almost straight into the wall and the side is
                    // skipped.
                    line.along = search.ahead - line.fn * Vector3.Dot(search.ahead, line.fn);
                    line.along.y = 0f;
                    if (line.along.sqrMagnitude < 0.04f)
                        continue;
                    line.along.Normalize();
                    // How far the hand stands in front of the wall, never negative; lineP is the
                    // hand moved back onto the wall plane.
                    float standOff = Mathf.Max(0f, Vector3.Dot(search.from - wall.point, line.fn));
                    line.lineP = search.from - line.fn * standOff;
                    // -1 marks an edge not yet found.
                    float faceFrom = -1f, faceTo = -1f, nextFrom = -1f;
                    RaycastHit nextHit = default, faceHit = default;
                    // Street surface plus ApeClear plus 0.6 hang, expressed relative to the height
                    // of lineP. City heights are in U-scaled units, so positions are multiplied by
                    // U going in and divided by U coming out.
                    line.lowY = SwingCityBoxes.StreetSurfaceHeightAt(search.from.x * U, search.from.z * U) / U + ApeClear + 0.6f * search.hang - line.lineP.y;

                    // Walks along the wall in 2-unit steps as a three-phase scan: first the start
                    // of a face, then its end, then the start of the next face.
                    for (float along = 0f; along <= 3.4f * search.hang + 50f; along += 2f)
                    {
                        bool hit = search.FaceAt(along, out RaycastHit probe, ref line);
                        // Phase one: the first hit starts the face. With no face found beyond 3
                        // hang the scan gives up.
                        if (faceFrom < 0f)
                        {
                            if (hit)
                            {
                                faceFrom = along;
                                faceHit = probe;
                                continue;
                            }
                            if (along > 3f * search.hang)
                                break;
                            continue;
                        }
                        // Phase two: the first miss ends the face. If the face still runs past 3.4
                        // hang, faceTo stays -1.
                        if (faceTo < 0f)
                        {
                            if (!hit)
                            {
                                faceTo = along;
                                continue;
                            }
                            if (along > 3.4f * search.hang)
                                break;
                            continue;
                        }
                        // Phase three: a hit after the gap is the next face. A gap over 50 units
                        // ends the scan.
                        if (hit)
                        {
                            nextFrom = along;
                            nextHit = probe;
                            break;
                        }
                        if (along - faceTo > 50f)
                            break;
                    }

                    // Bisects three times within the 2-unit step to bring the edge to 0.25. With
                    // lo 4 and hi 6 the mids are 5, then 4.5 or 5.5, and so on. A face found at
                    // exactly 0 is left unrefined.
                    if (faceFrom > 0f)
                    {
                        float lo = faceFrom - 2f, hi = faceFrom;
                        for (int i = 0; i < 3; i++)
                        {
                            float mid = 0.5f * (lo + hi);
                            if (search.FaceAt(mid, out RaycastHit probe, ref line))
                            {
                                hi = mid;
                                faceHit = probe;
                            }
                            else
                                lo = mid;
                        }
                        faceFrom = hi;
                    }
                    // For the end edge, lo tracks the last point still on the face, so faceTo
                    // becomes the last known face position.
                    if (faceTo > 0f)
                    {
                        float lo = faceTo - 2f, hi = faceTo;
                        for (int i = 0; i < 3; i++)
                        {
                            float mid = 0.5f * (lo + hi);
                            if (search.FaceAt(mid, out RaycastHit _, ref line))
                                lo = mid;
                            else
                                hi = mid;
                        }
                        faceTo = lo;
                    }
                    if (nextFrom > 0f)
                    {
                        float lo = nextFrom - 2f, hi = nextFrom;
                        for (int i = 0; i < 3; i++)
                        {
                            float mid = 0.5f * (lo + hi);
                            if (search.FaceAt(mid, out RaycastHit probe, ref line))
                            {
                                hi = mid;
                                nextHit = probe;
                            }
                            else
                                lo = mid;
                        }
                        nextFrom = hi;
                    }

                    // A stride needs both a face end and a next face; the gap is the distance
                    // between them.
                    _apeStrideOn = faceTo > 0f && nextFrom > 0f;
                    _apeStrideEnd = faceTo;
                    _apeStrideGap = nextFrom - faceTo;
                    _apeStrideAlong = line.along;
                    _apeStrideFrom = search.from;
                    if (ApeHoldTalk)
                        _apeTalkFace = string.Format("side {0}: face from {1:0.0} to {2:0.0}, next {3:0.0} (its shoulder {4:0.0} off it, body {5:0.0})",
                            dir, faceFrom, faceTo, nextFrom, standOff, Vector3.Dot(search.bodyAt - wall.point, line.fn));

                    // Four rings of five rays. Each ring's grab radius is reach·(GrabHunt +
                    // 0.1·ring). The part lying in the wall plane comes from Pythagoras against
                    // standOff, and is then tilted from -15 to 68 degrees above the wall's run.
                    // Each ray is cast back at the wall from BwFat out, 2.4 long. With grab 1.5
                    // and standOff 0.9, leg is 1.2.
                    for (int ring = 0; ring < 4; ring++)
                    {
                        for (int ray = 0; ray < 5; ray++)
                        {
                            float grab = search.reach * (GrabHunt + 0.1f * ring);
                            float inPlane = grab * grab - standOff * standOff;
                            if (inPlane <= 0f)
                                continue;
                            float leg = Mathf.Sqrt(inPlane);
                            float tilt = (ray == 0 ? -15f : ray == 1 ? 10f : ray == 2 ? 32f : ray == 3 ? 50f : 68f) * Mathf.Deg2Rad;
                            if (!Physics.Raycast(search.from - line.fn * standOff + line.along * (leg * Mathf.Cos(tilt)) + Vector3.up * (leg * Mathf.Sin(tilt)) + line.fn * BwFat,
                                                 -line.fn, out RaycastHit face, 2.4f, search.mask, QueryTriggerInteraction.Ignore)
                                || Mathf.Abs(face.normal.y) > SwallowFor)
                                continue;
                            Vector3 faceN = FlatV(face.normal).normalized;
                            // A downward ray from 0.3 inside the face, starting 0.25 reach above
                            // it, finds a flat top (normal.y > 0.6) above the hit. That adds a
                            // Ledge at the top's height, and the plain Face is considered as well.
                            if (Physics.Raycast(face.point - faceN * 0.3f + Vector3.up * (0.25f * search.reach), Vector3.down, out RaycastHit top, 0.3f * search.reach, search.mask, QueryTriggerInteraction.Ignore)
                                && top.normal.y > 0.6f && top.point.y > face.point.y + 0.05f)
                                search.Consider(new Vector3(face.point.x, top.point.y, face.point.z) + faceN * 0.04f, faceN, ApeHoldKind.Ledge, -1);
                            search.Consider(face.point + faceN * 0.04f, faceN, ApeHoldKind.Face, -1);
                        }
                    }

                    // The predicted body projected onto the wall plane, and its distance out from
                    // the wall.
                    Vector3 bodyOnFace = search.bodyAt - line.fn * Vector3.Dot(search.bodyAt - wall.point, line.fn);
                    float bodyOff = Mathf.Max(0f, Vector3.Dot(search.bodyAt - wall.point, line.fn));
                    // _apeLaidK is true only while these laid-out holds are considered.
                    _apeLaidK = true;
                    // lean is measured from vertical, and len is one of two arm lengths. The
                    // horizontal reach is split by Pythagoras against bodyOff, and the pair is
                    // skipped unless the along part exceeds 1. With len 2, lean 76° and bodyOff
                    // 0.5, along ≈ 1.87 and up ≈ 0.48.
                    for (int pitch = 0; pitch < 5; pitch++)
                    {
                        for (int arm = 0; arm < 2; arm++)
                        {
                            float lean = (pitch == 0 ? 68f : pitch == 1 ? 76f : pitch == 2 ? 83f : pitch == 3 ? 54f : 38f) * Mathf.Deg2Rad;
                            float len = search.hang * (arm == 0 ? 0.95f : ApeSpinFor);
                            float outward = len * Mathf.Sin(lean);
                            float alongSq = outward * outward - bodyOff * bodyOff;
                            if (alongSq <= 1f)
                                continue;
                            Vector3 aimAt = bodyOnFace + line.along * Mathf.Sqrt(alongSq) + Vector3.up * (len * Mathf.Cos(lean));
                            ApeHoldKind kind = ApeHoldKind.Face;
                            if (!Physics.Raycast(aimAt + line.fn * BwFat, -line.fn, out RaycastHit laid, 2.4f, search.mask, QueryTriggerInteraction.Ignore)
                                || Mathf.Abs(laid.normal.y) > SwallowFor)
                            {
                                // On a miss only arm 0 at pitches 1 and 2 retry, stepping back
                                // along the wall in RoomHeadroom steps up to 0.6 of outward. A hit
                                // found that way becomes a Corner only if it is at least 0.5 hang
                                // from the body and more than 45 degrees off straight up.
                                if (arm == 1 || pitch == 0 || pitch > 2)
                                    continue;
                                bool back = false;
                                laid = default;
                                for (float stepBack = RoomHeadroom; stepBack < 0.6f * outward && !back; stepBack += RoomHeadroom)
                                {
                                    if (Physics.Raycast(aimAt - line.along * stepBack + line.fn * BwFat, -line.fn, out laid, 2.4f, search.mask, QueryTriggerInteraction.Ignore)
                                        && Mathf.Abs(laid.normal.y) <= SwallowFor)
                                        back = true;
                                }
                                if (!back)
                                    continue;
                                Vector3 toHold = laid.point - search.bodyAt;
                                float dist = toHold.magnitude;
                                if (dist < 0.5f * search.hang || Mathf.Acos(Mathf.Clamp(toHold.y / Mathf.Max(0.001f, dist), -1f, 1f)) * Mathf.Rad2Deg < 45f)
                                    continue;
                                kind = ApeHoldKind.Corner;
                            }
                            search.Consider(laid.point + FlatV(laid.normal).normalized * 0.04f, FlatV(laid.normal).normalized, kind, -1);
                        }
                    }
                    _apeLaidK = false;

                    // When the nearest face starts more than 3 units ahead, that face itself is
                    // the one to cross to. Otherwise a crossing needs the face to end within
                    // ApeFlipFor·reach with a next face beyond.
                    bool longFace = faceFrom > 3f;
                    if (longFace || (faceTo > 0f && faceTo <= ApeFlipFor * search.reach && nextFrom > 0f))
                    {
                        if (longFace)
                            nextHit = faceHit;
                        Vector3 acrossN = FlatV(nextHit.normal).normalized;
                        // The crossing point is 0.6 past the found edge and 0.04 off the face.
                        Vector3 acrossAt = nextHit.point + acrossN * 0.04f + line.along * 0.6f;
                        _apeAcrossN = acrossN;
                        _apeAcrossAt = Time.time;
                        _apeAcrossK = true;
                        // Four rungs at 0.08, 0.28, 0.48 and 0.75 hang above the predicted body.
                        // Only rung 0 is stored in _apeAcross for the revisit below.
                        for (int rung = 0; rung < 4; rung++)
                        {
                            if (!Physics.Raycast(new Vector3(acrossAt.x, search.bodyAt.y + (rung < 3 ? 0.08f + 0.2f * rung : 0.75f) * search.hang, acrossAt.z) + acrossN * BwFat,
                                                 -acrossN, out RaycastHit across, 2.4f, search.mask, QueryTriggerInteraction.Ignore)
                                || Mathf.Abs(across.normal.y) > SwallowFor)
                            {
                                if (ApeHoldTalk)
                                    _apeTalkFace += " [across: no face there]";
                            }
                            else
                            {
                                if (rung == 0)
                                    _apeAcross = across.point + acrossN * 0.04f;
                                search.Consider(across.point + acrossN * 0.04f, acrossN, ApeHoldKind.Corner, -1);
                            }
                        }
                        _apeAcrossK = false;
                    }

                    // For gaps over 9 units, holds near the end of the current face are
                    // considered. toEnd subtracts the distance the body is already ahead of the
                    // hand along the wall, plus 0.6.
                    if (_apeStrideOn && _apeStrideGap > 9f)
                    {
                        float toEnd = faceTo - 0.6f - Vector3.Dot(search.bodyAt - search.from, line.along);
                        for (int k = 0; k < 3 && toEnd > 0.5f * search.hang; k++)
                        {
                            // Each share turns toEnd into a rope length kept within 0.6 hang and
                            // ApeFlipFor·hang, and the height comes from Pythagoras. With toEnd 3,
                            // share 0.914 and bodyOff 0.5, rope ≈ 3.28 and up ≈ 1.23.
                            float share = k == 0 ? 0.978f : k == 1 ? 0.914f : 0.788f;
                            float rope = toEnd / share;
                            if (rope > ApeFlipFor * search.hang || rope < 0.6f * search.hang)
                                continue;
                            float upSq = rope * rope - toEnd * toEnd - bodyOff * bodyOff;
                            if (upSq < 0.01f * search.hang * search.hang)
                                continue;
                            if (!Physics.Raycast(bodyOnFace + line.along * toEnd + Vector3.up * Mathf.Sqrt(upSq) + line.fn * BwFat,
                                                 -line.fn, out RaycastHit stride, 2.4f, search.mask, QueryTriggerInteraction.Ignore)
                                || Mathf.Abs(stride.normal.y) > SwallowFor)
                                continue;
                            _apeAcrossK = true;
                            search.Consider(stride.point + FlatV(stride.normal).normalized * 0.04f, FlatV(stride.normal).normalized, ApeHoldKind.Corner, -1);
                            _apeAcrossK = false;
                        }
                    }
                }

                // Between 0.05 s and PlungePullG seconds after a crossing was recorded, the stored
                // crossing point is re-probed at 0.2 reach above the hand.
                if (Time.time - _apeAcrossAt < PlungePullG && Time.time - _apeAcrossAt > 0.05f
                    && Physics.Raycast(new Vector3(_apeAcross.x, search.from.y + 0.2f * search.reach, _apeAcross.z) + _apeAcrossN * BwFat,
                                       -_apeAcrossN, out RaycastHit again, 2.4f, search.mask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(again.normal.y) < SwallowFor)
                {
                    _apeAcrossK = true;
                    search.Consider(again.point + _apeAcrossN * 0.04f, _apeAcrossN, ApeHoldKind.Face, -1);
                    _apeAcrossK = false;
                }
            }

            if (!search.fromGround)
            {
                // Seventeen rays. Fifteen form a fan of yaws -64, -32, 0, 32 and 64 degrees; rays
                // 0–4 are flat, those below BSway rise 25 degrees and the rest 55. Rays 15 and 16
                // go to the hand's own side at 20 and 50 degrees.
                for (int ray = 0; ray < 17; ray++)
                {
                    Vector3 rayDir;
                    if (ray < 15)
                    {
                        float yaw = (ray % 5 - 2) * 32f;
                        float rise = (ray < 5 ? 0f : ray < BSway ? 25f : 55f) * Mathf.Deg2Rad;
                        rayDir = Quaternion.AngleAxis(yaw, Vector3.up) * search.ahead;
                        rayDir = rayDir * Mathf.Cos(rise) + Vector3.up * Mathf.Sin(rise);
                    }
                    else
                    {
                        float rise = (ray == 15 ? 20f : 50f) * Mathf.Deg2Rad;
                        rayDir = search.right * (search.side == 0 ? -1f : 1f) * Mathf.Cos(rise) + Vector3.up * Mathf.Sin(rise);
                    }
                    if (!Physics.Raycast(search.from, rayDir, out RaycastHit fanHit, search.reach, search.mask, QueryTriggerInteraction.Ignore)
                        || Mathf.Abs(fanHit.normal.y) > SwallowFor)
                        continue;
                    Vector3 fanN = FlatV(fanHit.normal).normalized;
                    // Same ledge test as the wall rays, but starting SwallowFor·reach above the
                    // hit and reaching 0.55 reach down.
                    if (Physics.Raycast(fanHit.point - fanN * 0.3f + Vector3.up * (SwallowFor * search.reach), Vector3.down, out RaycastHit fanTop, 0.55f * search.reach, search.mask, QueryTriggerInteraction.Ignore)
                        && fanTop.normal.y > 0.6f && fanTop.point.y > fanHit.point.y + 0.05f)
                        search.Consider(new Vector3(fanHit.point.x, fanTop.point.y, fanHit.point.z) + fanN * 0.04f, fanN, ApeHoldKind.Ledge, -1);
                    search.Consider(fanHit.point + fanN * 0.04f, fanN, ApeHoldKind.Face, -1);
                }
            }
            else
                ApeStreetFaces(search.side, search.from, search.ahead, search.right, search.reach, search.hang, rigY, search.aim, search.mask, search.Consider);

            IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
            float reachSq = search.reach * search.reach;
            // Fills _apeNearBoxes with the indices of boxes near the hand, in city units.
            SwingCityBoxes.NearBoxes(search.from.x * U, search.from.z * U, search.reach * U, _apeNearBoxes);
            for (int n = 0; n < _apeNearBoxes.Count; n++)
            {
                // The deadline is checked once every 16 boxes; on overrun the search is reported
                // and the box loop stops.
                if ((n & 15) == 15 && search.Over())
                {
                    ApeSearchSaid(n, _apeNearBoxes.Count);
                    break;
                }
                int boxIndex = _apeNearBoxes[n];
                // Indices outside the box list are ignored.
                if (boxIndex < 0 || boxIndex >= boxes.Count)
                    continue;
                SwingCityBoxes.Box box = boxes[boxIndex];
                if (box.floorOnly)
                    continue;
                float minX = box.MinX / U;
                float maxX = box.MaxX / U;
                float minZ = box.MinZ / U;
                float maxZ = box.MaxZ / U;
                float top = box.top / U;
                float baseY = box.baseY / U;
                // Horizontal distance from the hand to the box footprint, zero when the hand is
                // above it. Boxes out of reach or topping out below minY are dropped.
                float offX = Mathf.Max(0f, Mathf.Max(minX - search.from.x, search.from.x - maxX));
                float offZ = Mathf.Max(0f, Mathf.Max(minZ - search.from.z, search.from.z - maxZ));
                if (offX * offX + offZ * offZ > reachSq || top < search.minY)
                    continue;
                // Holds aim for wantY but stay between 1 above the base and the top.
                float holdY = Mathf.Clamp(wantY, baseY + 1f, top);
                // A perch pole gives a Mast hold on its surface facing the hand. If the hand is
                // right above it, the hold faces back along -ahead.
                if (SwingCityBoxes.IsPerchPole(box))
                {
                    Vector3 pole = new Vector3(box.x / U, Mathf.Min(holdY, top - 0.2f), box.z / U);
                    Vector3 toward = FlatV(search.from - pole);
                    toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : -search.ahead;
                    search.Consider(pole + toward * (Mathf.Max(box.w, box.d) / U * 0.5f), toward, ApeHoldKind.Mast, boxIndex);
                }
                else
                {
                    // Bit 0 of c picks the x side and bit 1 the z side, so c = 3 is (maxX, maxZ).
                    for (int c = 0; c < 4; c++)
                    {
                        float cx = (c & 1) == 0 ? minX : maxX;
                        float cz = (c & 2) == 0 ? minZ : maxZ;
                        if ((cx - search.from.x) * (cx - search.from.x) + (cz - search.from.z) * (cz - search.from.z) > reachSq)
                            continue;
                        // The corner's outward normal points diagonally from the box centre. The
                        // sphere 0.6 inside checks that a collider is actually there.
                        Vector3 outN = new Vector3(cx - box.x / U, 0f, cz - box.z / U).normalized;
                        Vector3 corner = new Vector3(cx, holdY, cz) + outN * 0.05f;
                        if (!Physics.CheckSphere(corner - outN * 0.6f, 0.35f, search.mask, QueryTriggerInteraction.Ignore))
                            continue;
                        // In the air the diagonal is snapped to whichever axis face is more
                        // side-on to the heading, the one with the smaller |dot| with ahead.
                        if (!search.fromGround)
                        {
                            Vector3 sideX = new Vector3(Mathf.Sign(outN.x), 0f, 0f);
                            Vector3 sideZ = new Vector3(0f, 0f, Mathf.Sign(outN.z));
                            outN = Mathf.Abs(Vector3.Dot(sideX, search.ahead)) < Mathf.Abs(Vector3.Dot(sideZ, search.ahead)) ? sideX : sideZ;
                        }
                        // A corner within AimHold of the top is a Ledge, otherwise a Pole.
                        search.Consider(corner, outN, top - holdY < AimHold ? ApeHoldKind.Ledge : ApeHoldKind.Pole, boxIndex);
                    }
                }
            }
            // Out of time: if no hold went into b0 but a far one was found, the far hold is
            // returned and its talk text copied.
            if (search.Over())
            {
                ApeSearchSaid(-1, 0);
                ApeSearchSpent(search.t0);
                if (!search.any && search.anyFar)
                {
                    search.b0 = search.bFar;
                    search.any = true;
                    _apeTalk = _apeTalkFar;
                }
                best = search.b0;
                return search.any;
            }

            List<SwingStreetLamps.Lamp> lamps = SwingStreetLamps.Lamps;
            float lampTop = 9.1715975f;
            // Lamps get 0.3 extra reach. Lamps in _apeLampsDown are skipped, and the grab height
            // is clamped between PlungePullG above the foot and AimHold below lampTop.
            float lampReachSq = (search.reach + 0.3f) * (search.reach + 0.3f);
            for (int li = 0; li < lamps.Count; li++)
            {
                Vector3 foot = lamps[li].baseSource / U;
                float lx = foot.x - search.from.x;
                float lz = foot.z - search.from.z;
                if (lx * lx + lz * lz > lampReachSq || _apeLampsDown.Contains(li))
                    continue;
                float grabY = Mathf.Clamp(wantY, foot.y + PlungePullG, foot.y + lampTop - AimHold);
                Vector3 post = new Vector3(foot.x, grabY, foot.z);
                // Only a post with a collider at the grab point is offered.
                if (!Physics.CheckSphere(post, 0.3f, search.mask, QueryTriggerInteraction.Ignore))
                    continue;
                Vector3 toward = FlatV(search.from - post);
                toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : -search.ahead;
                search.Consider(post + toward * 0.15f, toward, ApeHoldKind.Lamp, li);
            }
            if (search.Over())
            {
                ApeSearchSaid(-1, 0);
                ApeSearchSpent(search.t0);
                if (!search.any && search.anyFar)
                {
                    search.b0 = search.bFar;
                    search.any = true;
                    _apeTalk = _apeTalkFar;
                }
                best = search.b0;
                return search.any;
            }

            IReadOnlyList<SwingSignage.Solid> signs = SwingSignage.Solids;
            for (int si = 0; si < signs.Count; si++)
            {
                SwingSignage.Solid sign = signs[si];
                float sx = sign.x / U;
                float sy = sign.y / U;
                float sz = sign.z / U;
                float hx = sign.hx / U;
                float hy = sign.hy / U;
                float hz = sign.hz / U;
                // Horizontal gap from the hand to the sign's extent, using half sizes hx and hz.
                float ox = Mathf.Max(0f, Mathf.Abs(search.from.x - sx) - hx);
                float oz = Mathf.Max(0f, Mathf.Abs(search.from.z - sz) - hz);
                if (ox * ox + oz * oz > reachSq || sy + hy < search.minY)
                    continue;
                // The hold is the point on the sign's top edge nearest the hand. It faces along X
                // or Z, per facesX, toward the hand's side.
                Vector3 edge = new Vector3(Mathf.Clamp(search.from.x, sx - hx, sx + hx), sy + hy, Mathf.Clamp(search.from.z, sz - hz, sz + hz));
                Vector3 faceDir = sign.facesX ? new Vector3(search.from.x >= sx ? 1f : -1f, 0f, 0f) : new Vector3(0f, 0f, search.from.z >= sz ? 1f : -1f);
                search.Consider(edge + faceDir * 0.05f, faceDir, ApeHoldKind.Sign, si);
            }
            if (search.Over())
            {
                ApeSearchSaid(-1, 0);
                ApeSearchSpent(search.t0);
                if (!search.any && search.anyFar)
                {
                    search.b0 = search.bFar;
                    search.any = true;
                    _apeTalk = _apeTalkFar;
                }
                best = search.b0;
                return search.any;
            }

            float street = SwingCityBoxes.StreetSurfaceHeightAt(search.from.x * U, search.from.z * U) / U;
            // Two passes gather blocker rectangles and their tops. Only those rising at least 3
            // above the street count as trees.
            for (int pass = 0; pass < 2; pass++)
            {
                SwingWalkBlockers.Near(pass == 0 ? 4 : 1, search.from.x * U, search.from.z * U, street * U, search.reach * U, _apeRects, _apeTops);
                for (int ri = 0; ri < _apeRects.Count; ri++)
                {
                    Vector4 rect = _apeRects[ri];
                    float treeTop = _apeTops[ri] / U;
                    if (treeTop - street < 3f)
                        continue;
                    // rect holds min and max corners as (x, y) and (z, w). The trunk is its
                    // centre, with a radius of half the x width and at least 0.1.
                    Vector3 trunk = new Vector3((rect.x + rect.z) * 0.5f / U, 0f, (rect.y + rect.w) * 0.5f / U);
                    float radius = Mathf.Max(0.1f, (rect.z - rect.x) * 0.5f / U);
                    trunk.y = Mathf.Clamp(wantY, street + 2f, treeTop);
                    Vector3 toward = FlatV(search.from - trunk);
                    toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : -search.ahead;
                    search.Consider(trunk + toward * radius, toward, ApeHoldKind.Tree, -1);
                }
            }

            // The normal end charges the time spent and applies the same far-hold fallback as the
            // early exits.
            ApeSearchSpent(search.t0);
            if (!search.any && search.anyFar)
            {
                search.b0 = search.bFar;
                search.any = true;
                _apeTalk = _apeTalkFar;
            }
            best = search.b0;
            // The "none in reach" message is repeated at most once per AimHold seconds.
            if (ApeHoldTalk && !search.any && !search.fromGround && Time.time - _apeTalkAt > AimHold)
            {
                _apeTalkAt = Time.time;
                Say(string.Format("ape · hold · none in reach of the {0} hand {1:0.0} m up going {2:0.0} m/s ({3})",
                    search.side == 0 ? "left" : "right", search.from.y, search.vm, _apeTalkFace));
            }
            // Face text is reset so the next search starts with "no face".
            _apeTalkFace = "no face";
            return search.any;
        }

        /// <summary>
        /// Converts milliseconds to Stopwatch ticks. At a frequency of 10,000,000, 4 ms is 40,000
        /// ticks.
        /// </summary>
        static long MsTicks(float ms)
        {
            return (long)((double)Stopwatch.Frequency * ms / 1000d);
        }

        /// <summary>
        /// Counters reset on a new frame. A call is refused past ApeSearchesPerFrame calls or after
        /// 10 ms spent in the frame, and the count rises even for refused calls. reach must be
        /// positive and finite, which rejects NaN, and from must be finite; reach is then capped at
        /// 120.
        /// </summary>
        bool ApeSearchMay(Vector3 from, ref float reach)
        {
            if (_apeSearchFrame != Time.frameCount)
            {
                _apeSearchFrame = Time.frameCount;
                _apeSearchN = 0;
                _apeSearchTicks = 0L;
            }
            if (++_apeSearchN > ApeSearchesPerFrame || _apeSearchTicks > MsTicks(10f))
                return false;
            if (!(reach > 0f) || float.IsInfinity(reach) || float.IsNaN(from.x + from.y + from.z) || float.IsInfinity(from.x + from.y + from.z))
                return false;
            reach = Mathf.Min(reach, 120f);
            return true;
        }

        /// <summary>
        /// True once more than 4 ms have passed since t0.
        /// </summary>
        bool ApeSearchOver(long t0)
        {
            return Stopwatch.GetTimestamp() - t0 > MsTicks(4f);
        }

        /// <summary>
        /// Adds the elapsed time to the per-frame total that ApeSearchMay checks.
        /// </summary>
        void ApeSearchSpent(long t0)
        {
            _apeSearchTicks += Stopwatch.GetTimestamp() - t0;
        }

        /// <summary>
        /// Reports an overrun only once for each _body value, comparing by reference. A
        /// non-negative at names the box reached.
        /// </summary>
        void ApeSearchSaid(int at, int of)
        {
            if (_apeSearchSaidFor == (object)_body)
                return;
            _apeSearchSaidFor = _body;
            Say(at >= 0
                ? string.Format("ape · a hold search ran past its {0:0} ms at box {1} of {2} round it: it took what it had found", 4f, at, of)
                : string.Format("ape · a hold search ran past its {0:0} ms before the lamps, signs or trees: it took what it had found", 4f));
        }

        /// <summary>
        /// Zeroes every offset and angle on the pose in place.
        /// </summary>
        static void ApePoseClear(SwingPrimate.BlowPose pose)
        {
            pose.shift = Vector3.zero;
            pose.yaw = pose.pitch = pose.roll = pose.twist = pose.bend = pose.curl = pose.arch = pose.sway = 0f;
        }
    }
}
