/*
 * Builds and animates the dam's sea cast: three mantas, one turtle and two wrasses, plus the
 * spline helpers that plan a wrasse visit to the glass. Each Build method makes a kind with its
 * mesh and material, lays lanes, creates runners on them and samples the lane points for
 * clearance. Each Opening method resets runners and per-fish state to the starting pose. Each Step
 * method runs a per-fish integer state machine every frame. In runner states the body copies the
 * runner. In scripted states the code poses the body and writes pos and fwd back into the runner,
 * and CastRelease hands control back to the runner. The shared _castAwayFirst flag sends mantas to
 * the refuge and the turtle to its tuck; when it clears they blend back. CastVisitPlan fills the
 * shared _castIn and _castOut arrays and accepts them only if CastCurveClear passes both.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        private static void CastBuildMantas()
        {
            Material mat = SeaFishMat("DamFishManta", SeaOwn<Texture2D>(MantaSkin()), 2.6f, .55f, .6f, .32f, .05f, .55f, 2.3f, 1.6f, .3f);
            // The kind holds three manta instances: indices 0 and 1 share the gate lane
            // _castLaneM, and index 2 circles the hall loop.
            _castManta = SeaKind("manta", RayMesh(2.3f, CastMantaSpeed, -1.25f, 2.2f, true), mat, 3);
            float yHigh = Yw(-5.5f);
            float yLow = Yw(-6f);
            float yGate = Yw(-5.2f);
            // Ten points: three outbound along x = PierU at yHigh, a crossing to x = YDoorFaceV
            // that drops to yLow, a return along x = 33, and a rise to yGate near z 33.
            _castLaneM = MakeLane(new Vector3[]
            {
                new Vector3(PierU, yHigh, YDoorFaceV),
                new Vector3(PierU, yHigh, GapCity),
                new Vector3(PierU, yHigh, 60f),
                new Vector3(42f, yHigh, MegU0),
                new Vector3(YDoorFaceV, yLow, MegU0),
                new Vector3(33f, yLow, 60f),
                new Vector3(33f, yLow, GapCity),
                new Vector3(33f, yLow, MakoL),
                new Vector3(37f, yGate, 33.5f),
                new Vector3(42f, yGate, 33f)
            }, null, PaneCracksMost);
            // Oval of radius 3.2 that the first two mantas circle while waiting for the cue.
            _castLaneHold = CastOval(CastHoldMid.x, CastHoldMid.z, 3.2f, 3.2f, CastHoldY, false);
            // Lane distance nearest z = 40 on the outbound leg; both gate runners are placed
            // relative to it.
            _castMantaMark = LaneNearest(_castLaneM, new Vector3(PierU, yHigh, 40f));
            // Manta 1 trails manta 0 by 12.15 lane units; the same literal is repeated in
            // CastMantasOpening and CastMantaStep, so change all three together.
            float spacing = 12.150001f;
            _castMantaRun[0] = Run(_castManta, 0, _castLaneM, CastMantaSpeed, 1f, _castMantaMark, 4f);
            _castMantaRun[1] = Run(_castManta, 1, _castLaneM, CastMantaSpeed, 1f, _castMantaMark - spacing, 4f);
            Lane hallLoop = CastOval(HallU, PierShaftU0, 4.5f, 5.5f, -7.4f, false);
            // The third manta starts 35% of the way round the hall loop.
            _castMantaRun[2] = Run(_castManta, 2, hallLoop, CastMantaSpeed, 1f, hallLoop.len * .35f, 4f);
            foreach (Vector3 p in _castLaneM.p)
            {
                CastCheck(p, 2.3f, 1.2f);
            }
            foreach (Vector3 p in hallLoop.p)
            {
                CastCheck(p, 2.3f, 1.2f);
            }

            // Smallest gap between a hold-oval point and the terrain under it, less 1.6. It starts
            // at 99 so any sample lowers it, and Min never raises it, so a -1 from a dry or wall
            // hit stays. Example: p.y = -6 and CastTop = -9 give -6 - 1.6 + 9 = 1.4.
            _castHoldClear = 99f;
            foreach (Vector3 p in _castLaneHold.p)
            {
                _castHoldClear = Mathf.Min(_castHoldClear, p.y - 1.6f - CastTop(p.x, p.z, 2.4f));
                if (DryAt(p, 2.4f) || CastWall(p, 2.4f))
                {
                    _castHoldClear = -1f;
                }
            }

            // Same measure for the refuge: 12 angles at radius 2.6 times 3 depth levels gives 36
            // samples. Only DryAt can force -1 here; no wall test is made.
            _castRefugeClear = 99f;
            for (int i = 0; i < 12; i++)
            {
                for (int level = 0; level < 3; level++)
                {
                    float ang = i / 12f * Mathf.PI * 2f;
                    Vector3 p = new Vector3(CastMantaRefuge.x + Mathf.Cos(ang) * 2.6f, CastRefugeY(level), CastMantaRefuge.z + Mathf.Sin(ang) * 2.6f);
                    _castRefugeClear = Mathf.Min(_castRefugeClear, p.y - 1.6f - CastTop(p.x, p.z, 2.4f));
                    if (DryAt(p, 2.4f))
                    {
                        _castRefugeClear = -1f;
                    }
                }
            }
        }

        /// <summary>
        /// Level 0 is at Yw(-5), and each further level sits FinSink deeper. The refuge check
        /// passes levels 0 to 2, and refuge state 3 passes the manta index, so each manta circles
        /// at its own depth.
        /// </summary>
        private static float CastRefugeY(int i)
        {
            return Yw(-5f - FinSink * i);
        }

        private static void CastMantasOpening()
        {
            // Clearing the cue keeps both gate mantas on the hold oval until CastMantaStep sees
            // the trigger.
            _castMantaCued = false;
            _castMantaCueT = 0f;
            float spacing = 12.150001f;
            for (int i = 0; i < 3; i++)
            {
                Runner run = _castMantaRun[i];
                if (run == null)
                {
                    continue;
                }
                CastBody body = _castMantaB[i];
                body.has = false;
                _castMantaT[i] = 0f;
                if (i < 2)
                {
                    _castMantaState[i] = 0;
                    _castMantaOnLap[i] = false;
                    // Hold positions are 10% and 60% of the oval length, half a loop apart.
                    _castMantaHoldAt[i] = _castLaneHold.len * (.1f + .5f * i);
                    // The lane slot is kept at the mark spacing while the body is posed on the
                    // hold oval, so the later blend aims at the right lane point.
                    run.at = i == 0 ? _castMantaMark : _castMantaMark - spacing;
                    run.hold = true;
                    Vector3 p = LaneAt(_castLaneHold, _castMantaHoldAt[i], out Vector3 dir, out _);
                    CastPose(_castManta, i, body, p, dir, 0f, 1f, 0f, .75f, 1f);
                    run.pos = p;
                    run.fwd = body.fwd;
                }
                else
                {
                    // The hall manta starts directly in runner state 2, with its pose written
                    // straight into the instance matrix.
                    _castMantaState[i] = 2;
                    _castMantaOnLap[i] = true;
                    run.at = run.at0;
                    run.hold = false;
                    run.started = false;
                    Vector3 p = LaneAt(run.lane, run.at, out Vector3 dir, out _);
                    _castManta.m[i] = Pose(p, dir, 0f, 1f);
                    run.pos = p;
                    run.fwd = dir;
                }
            }
        }

        private static void CastMantaStep(float dt)
        {
            if (_castManta == null)
            {
                return;
            }
            // The cue fires once, on the first frame where SeaZone is non-zero and SeaHimS has
            // reached ROut. It re-pins both lane slots to their marks before departure.
            if (!_castMantaCued && SeaZone != 0 && SeaHimS >= ROut)
            {
                _castMantaCued = true;
                _castMantaCueT = 0f;
                _castMantaRun[0].at = _castMantaMark;
                _castMantaRun[1].at = _castMantaMark - 12.150001f;
                Debug.Log(string.Format("[SWING] dam · sea cast · the mantas come out of their turn over the gate (he is at s {0:0.0})", SeaHimS));
            }
            if (_castMantaCued)
            {
                _castMantaCueT += dt;
            }
            for (int i = 0; i < 3; i++)
            {
                Runner run = _castMantaRun[i];
                CastBody body = _castMantaB[i];
                if (run == null)
                {
                    continue;
                }
                // The away flag overrides any state. It is checked before the switch so refuge
                // motion starts in the same frame.
                if (_castAwayFirst && _castMantaState[i] != 3)
                {
                    CastHold(run, body);
                    _castMantaState[i] = 3;
                    _castMantaT[i] = 0f;
                }
                switch (_castMantaState[i])
                {
                    // State 0 circles the hold oval at 1.1 units of oval distance per second. The
                    // lane slot stays pinned until the cue.
                    case 0:
                    {
                        run.hold = true;
                        if (!_castMantaCued)
                        {
                            run.at = i == 0 ? _castMantaMark : _castMantaMark - 12.150001f;
                        }
                        _castMantaHoldAt[i] += 1.1f * dt;
                        Vector3 p = LaneAt(_castLaneHold, _castMantaHoldAt[i], out Vector3 dir, out _);
                        CastPose(_castManta, i, body, p, dir, dt, 5f, 13f, .75f, 1f);
                        run.pos = p;
                        run.fwd = body.fwd;
                        // Staggered departure: manta 0 leaves when the cue fires, and manta 1
                        // leaves 6.75 s later.
                        if (_castMantaCued && _castMantaCueT >= i * 6.75f)
                        {
                            _castMantaState[i] = 1;
                            _castMantaT[i] = 0f;
                        }
                        break;
                    }
                    // State 1 is a 4.5 s blend from the still-advancing hold point to the lane
                    // slot, so its start point moves without a jump.
                    case 1:
                    {
                        _castMantaT[i] += dt;
                        float k = Smooth(0f, 4.5f, _castMantaT[i]);
                        _castMantaHoldAt[i] += 1.1f * dt;
                        Vector3 held = LaneAt(_castLaneHold, _castMantaHoldAt[i], out _, out _);
                        Vector3 onLap = LaneAt(run.lane, run.at, out Vector3 lapDir, out _);
                        Vector3 p = Vector3.Lerp(held, onLap, k);
                        Vector3 step = p - body.pos;
                        // Squaring k keeps the heading on the travel direction early and on the
                        // lane tangent late. When the step is near zero, the tangent is used.
                        Vector3 dir = step.sqrMagnitude > 1e-06f ? Vector3.Slerp(step.normalized, lapDir, k * k) : lapDir;
                        CastPose(_castManta, i, body, p, dir, dt, 4f, 10f, 1f + .5f * (1f - k), 1f);
                        run.pos = p;
                        run.fwd = body.fwd;
                        // After the full blend the runner takes over again through CastRelease.
                        if (_castMantaT[i] >= 4.5f)
                        {
                            _castMantaState[i] = 2;
                            _castMantaOnLap[i] = true;
                            CastRelease(run, body);
                        }
                        break;
                    }
                    // State 2 is runner-driven: the body only mirrors the runner's pos, fwd and
                    // bank.
                    case 2:
                        body.pos = run.pos;
                        body.fwd = run.fwd;
                        body.bank = run.bank;
                        body.has = true;
                        break;
                    case 3:
                    {
                        _castMantaT[i] += dt;
                        // A rate of 0.3846154 rad/s on radius 2.6 gives about 1 unit/s along the
                        // circle. The phase i × 2.1 rad spreads the three mantas; for example,
                        // manta 1 starts at 2.1 rad.
                        float ang = _castMantaT[i] * .3846154f + i * 2.1f;
                        Vector3 spot = new Vector3(CastMantaRefuge.x + Mathf.Cos(ang) * 2.6f, CastRefugeY(i), CastMantaRefuge.z + Mathf.Sin(ang) * 2.6f);
                        float off = (spot - body.pos).magnitude;
                        Vector3 next = CastToward(body.pos, spot, 3f, dt, 2.6f);
                        Vector3 step = next - body.pos;
                        // The pose takes 2 while the manta is more than 1.5 from its circle spot,
                        // and 0.8 once close.
                        CastPose(_castManta, i, body, next, step.sqrMagnitude > 1e-08f ? step : body.fwd, dt, 3f, 6f, off > 1.5f ? 2f : .8f, 1f);
                        run.pos = next;
                        run.fwd = body.fwd;
                        // When the flag clears, the current position is recorded as the start of
                        // the return blend.
                        if (!_castAwayFirst)
                        {
                            _castMantaState[i] = 4;
                            _castMantaT[i] = 0f;
                            _castMantaFrom[i] = body.pos;
                        }
                        break;
                    }
                    // State 4 is a 6 s blend back to whichever path the manta left: its lane slot
                    // if _castMantaOnLap is set, otherwise the still-advancing hold oval.
                    case 4:
                    {
                        _castMantaT[i] += dt;
                        float k = Smooth(0f, 6f, _castMantaT[i]);
                        Vector3 target, dir;
                        if (_castMantaOnLap[i])
                        {
                            target = LaneAt(run.lane, run.at, out dir, out _);
                        }
                        else
                        {
                            _castMantaHoldAt[i] += 1.1f * dt;
                            target = LaneAt(_castLaneHold, _castMantaHoldAt[i], out dir, out _);
                        }
                        Vector3 p = Vector3.Lerp(_castMantaFrom[i], target, k);
                        Vector3 step = p - body.pos;
                        CastPose(_castManta, i, body, p, step.sqrMagnitude > 1e-06f ? Vector3.Slerp(step.normalized, dir, k * k) : dir, dt, 3f, 6f, 1.2f, 1f);
                        run.pos = p;
                        run.fwd = body.fwd;
                        // A manta that was on its lap returns to runner state 2 through
                        // CastRelease. A manta that was still holding resumes state 0.
                        if (_castMantaT[i] >= 6f)
                        {
                            if (_castMantaOnLap[i])
                            {
                                _castMantaState[i] = 2;
                                CastRelease(run, body);
                            }
                            else
                            {
                                _castMantaState[i] = 0;
                            }
                        }
                        break;
                    }
                }
                // Only the two gate mantas set shadows, in slots 0 and 1; the turtle uses slot 2.
                if (i < 2)
                {
                    SeaShadowSet(i, body.pos, 2.6f, .6f);
                }
            }
        }

        private static void CastBuildTurtle()
        {
            Texture2D skin = SeaOwn<Texture2D>(CastTurtleSkin());
            Material mat = SeaFishMat("DamFishTurtle", skin, 1.3f, 0f, .6f, .5f, .05f, .18f, .8f, 1.6f, .3f);
            _castTurtle = SeaKind("turtle", CastTurtleMesh(), mat, 1);
            // Narrow oval lap, 1.6 by 4.5, around (PierU, 62.5). The turtle starts at the lap
            // point nearest z = 64 and moves at 0.5.
            Lane lap = CastOval(PierU, 62.5f, 1.6f, 4.5f, -7.4f, false);
            float start = LaneNearest(lap, new Vector3(PierU, Yw(-7.4f), 64f));
            _castTurtleRun = Run(_castTurtle, 0, lap, .5f, 1f, start, 3f);
            // Tuck point where the turtle rests while away. Its height is never below Yw(-11.5)
            // and is at least ShaftT above the terrain top.
            _castTurtleTuck = new Vector3(ShowHushHimS, Mathf.Max(Yw(-11.5f), CastTop(ShowHushHimS, MegU0, .9f) + ShaftT), MegU0);
            // Waypoint on the way to the tuck, and the point the return path heads for.
            _castTurtleOver = new Vector3(AxLandU1, Yw(-7.6f), 64.6f);
            foreach (Vector3 p in lap.p)
            {
                CastCheck(p, .5f, .3f);
            }
            CastCheck(_castTurtleTuck, .5f, .25f);
            CastCheck(_castTurtleOver, .6f, .3f);
        }

        private static void CastTurtleOpening()
        {
            Runner run = _castTurtleRun;
            if (run == null)
            {
                return;
            }
            // The turtle is held at its lap start in state 0 until CastTurtleStep releases it.
            run.at = run.at0;
            run.hold = true;
            _castTurtleState = 0;
            _castTurtleT = 0f;
            _castTurtleB.has = false;
            Vector3 p = LaneAt(run.lane, run.at, out Vector3 dir, out _);
            CastPose(_castTurtle, 0, _castTurtleB, p, dir, 0f, 1f, 0f, ShaftT, 1f);
            run.pos = p;
            run.fwd = _castTurtleB.fwd;
        }

        private static void CastTurtleStep(float dt)
        {
            Runner run = _castTurtleRun;
            CastBody body = _castTurtleB;
            if (run == null)
            {
                return;
            }
            // The away flag resets states 0, 1, 4 and 5 to state 2 through CastHold. States 2 and
            // 3 are already away and are left alone.
            if (_castAwayFirst)
            {
                if (_castTurtleState <= 1 || _castTurtleState >= 4)
                {
                    CastHold(run, body);
                    _castTurtleState = 2;
                }
            }
            switch (_castTurtleState)
            {
                // State 0 bobs ±0.06 at 1.3 rad/s on the start point. It releases once SeaZone is
                // non-zero and the bob is within 0.01 of zero, so the lap starts close to the
                // un-bobbed lane point.
                case 0:
                {
                    run.hold = true;
                    run.at = run.at0;
                    float bob = .06f * Mathf.Sin(SeaT * 1.3f);
                    Vector3 p = LaneAt(run.lane, run.at, out Vector3 dir, out _) + Vector3.up * bob;
                    if (SeaZone != 0 && Mathf.Abs(bob) < .01f)
                    {
                        CastPose(_castTurtle, 0, body, p, dir, dt, 3f, 3f, 1f, 1f);
                        _castTurtleState = 1;
                        CastRelease(run, body);
                    }
                    else
                    {
                        CastPose(_castTurtle, 0, body, p, dir, dt, 3f, 3f, .35f, 1f);
                        run.pos = p;
                        run.fwd = body.fwd;
                    }
                    break;
                }
                case 1:
                    body.pos = run.pos;
                    body.fwd = run.fwd;
                    body.bank = run.bank;
                    body.has = true;
                    break;
                // State 2 (away) and state 4 (return) share the movement code; only the goal and
                // speed differ.
                case 2:
                case 4:
                {
                    bool away = _castTurtleState == 2;
                    // The away goal is the over point while the turtle is more than 0.3 short of
                    // it in x and no more than 0.5 below it; otherwise it is the tuck. For
                    // example, x = over.x - 1 at over height gives over, and x = over.x - 0.2
                    // gives tuck. The return always heads for over.
                    Vector3 goal = away
                        ? (body.pos.x < _castTurtleOver.x - .3f && body.pos.y > _castTurtleOver.y - .5f ? _castTurtleOver : _castTurtleTuck)
                        : _castTurtleOver;
                    if (away && body.pos.x >= _castTurtleOver.x - .3f)
                    {
                        goal = _castTurtleTuck;
                    }
                    Vector3 next = CastToward(body.pos, goal, away ? 1.1f : .8f, dt, FinSink);
                    Vector3 step = next - body.pos;
                    CastPose(_castTurtle, 0, body, next, step.sqrMagnitude > 1e-08f ? step : body.fwd, dt, 2.5f, 3f, 1.6f, 1f);
                    run.pos = next;
                    run.fwd = body.fwd;
                    // Arrival means within 0.05, since 0.05² is 0.0025. Reaching over while away
                    // changes no state; the next frame's x test switches the goal to the tuck.
                    if ((next - goal).sqrMagnitude < .0025f)
                    {
                        if (away && goal == _castTurtleTuck)
                        {
                            _castTurtleState = 3;
                        }
                        else if (!away)
                        {
                            _castTurtleState = 5;
                            _castTurtleT = 0f;
                            _castTurtleFrom = next;
                        }
                    }
                    // If the flag clears partway, the return starts from wherever the turtle is.
                    if (away && !_castAwayFirst)
                    {
                        _castTurtleState = 4;
                    }
                    break;
                }
                case 3:
                {
                    // The heading is flattened to horizontal while resting, with Vector3.forward
                    // as the fallback if it was vertical.
                    Vector3 flat = new Vector3(body.fwd.x, 0f, body.fwd.z);
                    CastPose(_castTurtle, 0, body, _castTurtleTuck + Vector3.up * (.02f * Mathf.Sin(SeaT * FinSink)), flat.sqrMagnitude > 1e-06f ? flat : Vector3.forward, dt, 1.5f, 0f, .12f, 1f);
                    run.pos = body.pos;
                    run.fwd = body.fwd;
                    if (!_castAwayFirst)
                    {
                        _castTurtleState = 4;
                    }
                    break;
                }
                // State 5 is a 5 s blend from where the return ended to the lane slot, then runner
                // state 1 through CastRelease.
                case 5:
                {
                    _castTurtleT += dt;
                    float k = Smooth(0f, 5f, _castTurtleT);
                    Vector3 target = LaneAt(run.lane, run.at, out Vector3 dir, out _);
                    Vector3 p = Vector3.Lerp(_castTurtleFrom, target, k);
                    Vector3 step = p - body.pos;
                    CastPose(_castTurtle, 0, body, p, step.sqrMagnitude > 1e-06f ? Vector3.Slerp(step.normalized, dir, k * k) : dir, dt, 2.5f, 3f, 1.2f, 1f);
                    run.pos = p;
                    run.fwd = body.fwd;
                    if (_castTurtleT >= 5f)
                    {
                        _castTurtleState = 1;
                        CastRelease(run, body);
                    }
                    break;
                }
            }
            // The shadow is only set near the pier lane: within 4 of PierU in x, and with z
            // between 31 and SHV1.
            if (Mathf.Abs(body.pos.x - PierU) < 4f && body.pos.z > 31f && body.pos.z < SHV1)
            {
                SeaShadowSet(2, body.pos, .9f, .5f);
            }
        }

        private static void CastBuildWrasse()
        {
            Material mat = SeaFishMat("DamFishWrasse", SeaOwn<Texture2D>(WrasseSkin()), 1.6f, .1f, FinSink, .85f, .12f, 0f, 1f, 1.7f, .3f);
            _castWrasseKind = SeaKind("wrasse", WrasseMesh(), mat, 2);
            // Each wrasse gets its own ring lane: 12 points at radius 2 around CastWrasseRound[w].
            for (int w = 0; w < 2; w++)
            {
                List<Vector3> pts = new List<Vector3>(12);
                float[] ys = new float[12];
                for (int i = 0; i < 12; i++)
                {
                    float ang = i / 12f * Mathf.PI * 2f;
                    float x = CastWrasseRound[w].x + Mathf.Cos(ang) * 2f;
                    float z = CastWrasseRound[w].z + Mathf.Sin(ang) * 2f;
                    // Start height is 0.6 above the terrain top, never below Yw(-12); x and z are
                    // stored and the y values are kept apart while they are smoothed.
                    ys[i] = Mathf.Max(Yw(-12f), CastTop(x, z, 1f) + .6f);
                    pts.Add(new Vector3(x, 0f, z));
                }
                // Each pass raises a point until it is at most 0.45 below its higher neighbour,
                // with indices wrapping around the ring. Values update in place, so a raise can
                // carry forward within one pass. Heights are only ever raised. Example: neighbours
                // at -10 and -11 lift a point at -11.5 to -10.45.
                for (int pass = 0; pass < 4; pass++)
                {
                    for (int i = 0; i < 12; i++)
                    {
                        ys[i] = Mathf.Max(ys[i], Mathf.Max(ys[(i + 1) % 12], ys[(i + 11) % 12]) - .45f);
                    }
                }
                for (int i = 0; i < 12; i++)
                {
                    Vector3 p = pts[i];
                    // The cap of Yw(-9.5) is applied last, so it takes precedence over the
                    // smoothed height.
                    p.y = Mathf.Min(ys[i], Yw(-9.5f));
                    pts[i] = p;
                }
                Lane lane = MakeLane(pts, null, 8);
                // Speed 0.3. The two wrasses start at 25% and 75% of their own rings.
                _castWrasseRun[w] = Run(_castWrasseKind, w, lane, .3f, ShaftT, lane.len * (.25f + .5f * w), 6f);
                foreach (Vector3 p in lane.p)
                {
                    CastCheck(p, .45f, .38f);
                }
            }
        }

        private static void CastWrasseOpening()
        {
            for (int i = 0; i < 2; i++)
            {
                Runner run = _castWrasseRun[i];
                if (run == null)
                {
                    continue;
                }
                run.at = run.at0;
                run.hold = false;
                run.started = false;
                _castWrasseB[i].has = false;
                Vector3 p = LaneAt(run.lane, run.at, out Vector3 dir, out _);
                _castWrasseKind.m[i] = Pose(p, dir, 0f, 1f);
                run.pos = p;
                run.fwd = dir;
            }
            // Visit state is reset: -1 means no wrasse is visiting, and the no-way time starts far
            // in the past.
            _castVisit = -1;
            _castVisitPhase = 0;
            _castVisitCool = 0f;
            _castVisitWarned = false;
            _castVisitNoWayS = -99f;
            _castVisitTry = 0;
        }

        /// <summary>
        /// Catmull-Rom spline through the points of c; the first and last points are repeated at
        /// the ends. u is clamped just below count - 1, so seg is at most count - 2 and t stays
        /// below 1. tan is the derivative of the returned point with respect to u. Example: u = 0
        /// gives c[0], and u = 2.5 blends c[1] to c[4] at t = 0.5.
        /// </summary>
        private static Vector3 CastCurve(Vector3[] c, float u, out Vector3 tan)
        {
            int count = c.Length;
            u = Mathf.Clamp(u, 0f, count - 1 - .0001f);
            int seg = (int)u;
            float t = u - seg;
            Vector3 p0 = c[Mathf.Max(seg - 1, 0)];
            Vector3 p1 = c[seg];
            Vector3 p2 = c[Mathf.Min(seg + 1, count - 1)];
            Vector3 p3 = c[Mathf.Min(seg + 2, count - 1)];
            float t2 = t * t;
            float t3 = t2 * t;
            tan = .5f * (p2 - p0 + 2f * (2f * p0 - 5f * p1 + 4f * p2 - p3) * t + 3f * (3f * p1 - p0 - 3f * p2 + p3) * t2);
            return .5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        /// <summary>
        /// Samples 31 points along the curve and fails on the first sample that is too near the
        /// glass, dry, in a wall, outside the cavern, above -8.452662, or under the floor. Within
        /// 0.95 of the glass it uses the smaller dry radius and SeaGround instead of CastTop for
        /// the floor. len is the polyline length from c[0] and is only complete when the result is
        /// true.
        /// </summary>
        private static bool CastCurveClear(Vector3[] c, out float len)
        {
            len = 0f;
            Vector3 prev = c[0];
            for (int i = 0; i <= 30; i++)
            {
                // i × (c.Length - 1) is an integer product, divided as a float.
                Vector3 p = CastCurve(c, i * (c.Length - 1) / SndPassNear, out _);
                len += (p - prev).magnitude;
                prev = p;
                float glass = SeaGlassOff(p);
                bool nearGlass = glass < .95f;
                if (glass < .45f || DryAt(p, nearGlass ? .1f : .42f) || CastWall(p, .5f) || !InCavern(p.x, p.z, 1f) || p.y > -8.452662f)
                {
                    return false;
                }
                float floor = nearGlass ? SeaGround(p.x, p.z) + .45f : CastTop(p.x, p.z, .6f) + .45f;
                if (p.y < floor)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Flat cruise height for a path from a to b. It starts at the higher endpoint and then
        /// checks 11 interior samples. Each sample needs 0.8 above the terrain top, at least
        /// -11.881657 where a wall stands at floor level, and +0.5 steps while dry, up to SchSlots
        /// steps. The result plus lift is capped at Yw(-4.5).
        /// </summary>
        private static float CastCruise(Vector3 a, Vector3 b, float lift)
        {
            float y = Mathf.Max(a.y, b.y);
            for (int i = 1; i < 12; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / 12f);
                y = Mathf.Max(y, CastTop(p.x, p.z, .8f) + .8f);
                if (CastWall(new Vector3(p.x, SHFloor, p.z), .6f))
                {
                    y = Mathf.Max(y, -11.881657f);
                }
                for (int n = 0; n < SchSlots && DryAt(new Vector3(p.x, y, p.z), .9f); n++)
                {
                    y += .5f;
                }
            }
            return Mathf.Min(y + lift, Yw(-4.5f));
        }

        /// <summary>
        /// Mirrors an angle about π/2 when side is positive. Example: 0.19 becomes π - 0.19 ≈ 2.95,
        /// and a non-positive side returns x unchanged.
        /// </summary>
        private static float CastPhi(float x, float side)
        {
            return side > 0f ? Mathf.PI - x : x;
        }

        /// <summary>
        /// Plans a round trip for wrasse w from its lane slot to a hold point on the glass at sV.
        /// tube selects the angle pair, side mirrors it, and g scales the offsets along the glass.
        /// Returns false, leaving the visit fields untouched, if either curve fails CastCurveClear.
        /// </summary>
        private static bool CastVisitPlan(int w, float sV, bool tube, float side, float g, float lift)
        {
            Runner run = _castWrasseRun[w];
            Vector3 home = LaneAt(run.lane, run.at, out Vector3 homeDir, out _);
            float phiNear = CastPhi(tube ? .49f : .19f, side);
            float phiFar = CastPhi(tube ? .95f : .75f, side);
            Vector3 hold = GlassAt(sV, phiNear, .6f, out Vector3 holdTan, out _);
            Vector3 inMid = GlassAt(sV + g * YColRank, Mathf.Lerp(phiNear, phiFar, .45f), FinSink, out _, out _);
            Vector3 inFar = GlassAt(sV + g * 3.2f, phiFar, .9f, out _, out _);
            Vector3 outMid = GlassAt(sV - g * 1.6f, Mathf.Lerp(phiNear, phiFar, ShaftT), FinSink, out _, out _);
            Vector3 outFar = GlassAt(sV - g * 3.6f, phiFar, 1f, out _, out _);
            // Points 1.6 ahead of and behind the lane slot are raised 0.65 above the terrain top,
            // but never below home height.
            Vector3 ahead = home + homeDir * 1.6f;
            Vector3 behind = home - homeDir * 1.6f;
            ahead.y = Mathf.Max(home.y, CastTop(ahead.x, ahead.z, .8f) + .65f);
            behind.y = Mathf.Max(home.y, CastTop(behind.x, behind.z, .8f) + .65f);
            float cruiseIn = CastCruise(ahead, inFar, lift);
            float cruiseOut = CastCruise(outFar, behind, lift);

            // The inbound control polygon runs home, ahead, two cruise-height points at 30% and
            // 72% toward inFar, then inFar, inMid and the hold point.
            _castIn[0] = home;
            _castIn[1] = ahead;
            _castIn[2] = Vector3.Lerp(ahead, inFar, .3f);
            _castIn[2].y = cruiseIn;
            _castIn[3] = Vector3.Lerp(ahead, inFar, .72f);
            _castIn[3].y = cruiseIn;
            _castIn[4] = inFar;
            _castIn[5] = inMid;
            _castIn[6] = hold;

            // The outbound polygon runs from the hold point back out to the cruise height and then
            // to home. _castIn and _castOut are overwritten before the check, so after a false
            // return they hold the rejected plan.
            _castOut[0] = hold;
            _castOut[1] = outMid;
            _castOut[2] = outFar;
            _castOut[3] = Vector3.Lerp(outFar, behind, SearchLampR);
            _castOut[3].y = cruiseOut;
            _castOut[4] = Vector3.Lerp(outFar, behind, FinSink);
            _castOut[4].y = cruiseOut;
            _castOut[5] = behind;
            _castOut[6] = home;

            float inLen;
            if (!CastCurveClear(_castIn, out inLen) || !CastCurveClear(_castOut, out _))
            {
                return false;
            }
            // Speed aims the inbound leg at about 6.5 s, clamped to 1.3 to 3. Example: inLen 13
            // gives 2; inLen 5 gives 0.77, which is raised to 1.3.
            _castVisitSpeed = Mathf.Clamp(inLen / 6.5f, 1.3f, 3f);
            _castVisitHold = hold;
            _castVisitAlong = holdTan * -g;
            // The direction along the glass at the hold point is the tangent times -g. The stored
            // facing direction is that vector flattened to horizontal and normalized.
            _castVisitDir = new Vector3(_castVisitAlong.x, 0f, _castVisitAlong.z).normalized;
            return true;
        }
    }
}
