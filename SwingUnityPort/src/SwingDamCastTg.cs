/*
 * Drives the Dam's supporting fish each frame and builds their kinds, materials and meshes. A
 * visit by a wrasse to a glass near him runs as a small state machine in shared static fields: it
 * starts only after he has stood still long enough, plans a way in, drifts at the pane, and swims
 * out or turns back when he moves. The three groupers sink toward their holds and face him. The
 * barracuda school has its own five-state machine keyed on `_castAway`. Each Build routine must
 * run before its Opening and Step routines, since those read the arrays and kinds the builds
 * create.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The Dam's cast: the wrasses' visits to a glass near him, the three hold-groupers, the barracuda
    /// school, the jellies on the pane, and the turtle and barracuda meshes.</summary>
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Called per frame: syncs the resting wrasse to its runner, then either tries to start a
        /// visit or advances the current one through phases 1–4, writing the body pose back into
        /// the runner.
        /// </summary>
        static void CastWrasseStep(float dt)
        {
            // Until the wrasse kind is built there is nothing to pose or plan, so every visit
            // field stays as it is.
            if (_castWrasseKind == null) return;
            // the wrasses not on a visit follow their runners
            int i;
            // Two wrasses, indices 0 and 1; `_castVisit` is -1 when no visit runs, so both are
            // synced then.
            for (i = 0; i < 2; i++)
            {
                if (i == _castVisit) continue; // his own dynamics own the shuttled one
                Runner run = _castWrasseRun[i];
                if (run == null) continue;
                // The body copies the runner's pose and is marked as posed, so a wrasse not on a
                // visit simply rides its round.
                _castWrasseB[i].pos = run.pos;
                _castWrasseB[i].fwd = run.fwd;
                _castWrasseB[i].bank = run.bank;
                _castWrasseB[i].has = true;
            }

            if (_castVisit < 0)
            {
                // no wrasse at his glass: once he has stood still a while, send one to a glass near him
                if (SeaStill < 4f || SeaT < _castVisitCool || SeaHush > 0.01f || SeaThudAge < 6f
                    || SeaZone == 0 || SeaHimS > SndReefEnd0) { _castVisitTry = 0; return; }
                {
                    // Any failed gate above resets the try count, so a visit needs an unbroken
                    // stretch of stillness (at least 4 s, past the cooldown, no hush, no thud for
                    // 6 s, zone not 0, s within `SndReefEnd0`).
                    RouteAt(SeaHimS, out Vector3 w0, out Vector3 f0);
                    // The target glass sits 3 in s ahead of or behind him, chosen by the sign of
                    // his eye's forward dotted with `w0`; e.g. at s 20 with the dot at 0.5, `sT`
                    // is 23.
                    float hS = Vector3.Dot(SeaEyeFwd, w0) >= -0.2f ? 3f : -3f;
                    float sT = SeaHimS + hS;
                    // The hall window covers `sT` from 4.5 to 36.5 and also needs him no further
                    // than s 42.199997.
                    bool inHall = sT >= 4.5f && sT <= 36.5f && SeaHimS <= 42.199997f;
                    bool inMast = sT >= YMastV && sT <= 60.5f;    // the dish's own round
                    // Neither window fits, so the next attempt waits 2 s.
                    if (!inHall && !inMast)
                    {
                        _castVisitCool = SeaT + 2f; _castVisitTry = 0; return;
                    }
                    // In the hall, looking along the route direction by more than 0.35 flips to
                    // side -1, which the log calls the west glass; every other case, including the
                    // mast, uses +1.
                    float side = inHall && Vector3.Dot(SeaEyeFwd, f0) > 0.35f ? -1f : 1f;
                    // a try that found no way is not retried at the same s-and-side
                    if (Mathf.Abs(sT - _castVisitNoWayS) < ShaftT && side == _castVisitNoWaySide)
                    { _castVisitCool = SeaT + 1f; _castVisitTry = 0; return; }
                    // `holdV` is the glass point the wrasse aims for, used here only to measure
                    // how far each fish is from it.
                    Vector3 holdV = GlassAt(sT, CastPhi(0.3f, side), 0.6f, out _, out _);
                    // his choice of fish: the one nearer the spot for the first six tries, then the other
                    float l0 = (_castWrasseRun[0].pos - holdV).sqrMagnitude;
                    float l1 = (_castWrasseRun[1].pos - holdV).sqrMagnitude;
                    // A tie goes to wrasse 0.
                    int near = l0 <= l1 ? 0 : 1;
                    // Tries 0–5 use the nearer fish and 6–11 the other; `step` cycles 0–5 within
                    // each set of six.
                    int pref = _castVisitTry < 6 ? near : 1 - near;
                    int step = _castVisitTry % 6;
                    Runner rr = _castWrasseRun[pref];
                    // A fish farther than `FirstLightTo` from the spot is not planned at all: the
                    // count jumps to 6 to try the other fish, or to 12, which triggers the give-up
                    // below.
                    if ((rr.pos - holdV).magnitude > FirstLightTo)
                    {
                        // too far off: skip to the other fish, or give up
                        _castVisitTry = _castVisitTry < 6 ? 6 : 12;
                    }
                    else
                    {
                        // Even steps approach with the sign of `hS`, odd ones against it, which
                        // the log reports as from beyond him or from his side.
                        float prefS = (step % 2 == 0 ? 1f : -1f) * Mathf.Sign(hS);
                        // The heights run 0, 0, 1.5, 1.5, 3, 3; e.g. try 3 gives step 3, an
                        // approach against `hS` and 1.5 m higher.
                        float heightP = (step / 2) * 1.5f;
                        // Only a true return from `CastVisitPlan` starts the visit; a false one
                        // just counts the try, and the next frame tries the next step.
                        if (CastVisitPlan(pref, sT, inMast, side, prefS, heightP))
                        {
                            _castVisitTry = 0;
                            _castVisit = pref;
                            _castVisitPhase = 1;
                            _castVisitU = 0f;
                            _castVisitT = 0f;
                            // The runner's `at` is saved so the visit can pin it each frame and
                            // restore it when the visit ends.
                            _castVisitAt = rr.at;
                            _castVisitHimS = SeaHimS; _castVisitMoving = 0f;
                            CastHold(rr, _castWrasseB[pref]);
                            Debug.Log($"[SWING] dam · sea cast · a wrasse comes to the {(inMast ? "tube's outer" : side > 0 ? "hall's east" : "hall's west")} glass at s {sT:0.0} ({((step % 2 == 0) ? "from beyond him" : "from his side of it")}{(heightP > 0 ? string.Format(", {0:0.0} m higher over the coral", heightP) : "")}): he has stood {SeaStill:0.0} s at s {SeaHimS:0.0}");
                        }
                        else _castVisitTry++;
                    }
                    // After twelve failed tries, the spot and side are remembered so the check
                    // above skips them within `ShaftT` of s. The warning is logged only while
                    // `_castVisitWarned` is still unset.
                    if (_castVisitTry >= 12) { _castVisitTry = 0; _castVisitCool = SeaT + 3f;
                        _castVisitNoWayS = sT; _castVisitNoWaySide = side;
                        if (!_castVisitWarned) { _castVisitWarned = true;
                            Debug.Log($"[SWING] dam · sea cast · no clear way for a wrasse to the glass at s {sT:0.0}: it stays on its round (said once)"); } }
                }
                return;
            }

            // his visit: swim in to the glass, drift there, then swim out again once he moves
            int r0 = _castVisit;
            // From here on a visit is running; `r0` is the visiting wrasse and its body is posed
            // directly, not from the runner.
            Runner r = _castWrasseRun[r0];
            CastBody b = _castWrasseB[r0];
            // The runner's `at` is held at the saved value for the whole visit.
            r.at = _castVisitAt;
            _castVisitT += dt;
            // Counts seconds he has spent moving (`SeaStill` at or below 0) during the visit, and
            // resets the moment he is still again.
            _castVisitMoving = SeaStill <= 0f ? _castVisitMoving + dt : 0f;
            // `part` means the visit should end: he has shifted more than 0.5 in s since it began,
            // has moved for over a second, or a hush or a recent thud has come.
            bool part = Mathf.Abs(SeaHimS - _castVisitHimS) > 0.5f || _castVisitMoving > 1f
                        || SeaHush > 0.01f || SeaThudAge < ShaftT;

            switch (_castVisitPhase)
            {
                // `_castVisitU` runs from 0 to 6 along `_castIn`; phases 2 and 3 restart it at 0.
                case 1:          // swim-in along the curve: terminus → glass
                {
                    // he left early: turn back if not yet halfway, else hurry on
                    if (part)
                    {
                        // Before U 3.6 the wrasse turns back, and the `goto` runs the retrace
                        // branch in this same frame. Past that point its speed is only raised to
                        // at least `YT4R`.
                        if (_castVisitU < 3.6f) { _castVisitPhase = 4; _castVisitT = 0f; goto case 4; }
                        _castVisitSpeed = Mathf.Max(_castVisitSpeed, YT4R);
                    }
                    // The rate ramps from a quarter of `_castVisitSpeed` at U 0 to full by U 0.6,
                    // then eases from U 4.7 down to a quarter at U 6; e.g. at U 5.35 the second
                    // factor is 0.625.
                    float rate = _castVisitSpeed * Mathf.Clamp01((_castVisitU + 0.2f) / 0.8f)
                                 * Mathf.Lerp(0.25f, 1f, Mathf.Clamp01((6f - _castVisitU) / 1.3f));
                    Vector3 pt = CastCurve(_castIn, _castVisitU, out Vector3 d);
                    // Dividing by the tangent length keeps the swim near world speed along the
                    // curve; the 0.25 floor keeps a short tangent from making U leap.
                    _castVisitU += rate * dt / Mathf.Max(0.25f, d.magnitude);
                    CastPose(_castWrasseKind, r0, b, pt, d, dt, 4f, 6f, ShaftT + 0.5f * rate, 1f);
                    if (_castVisitU >= 5.999f)
                    {
                        // If he left late in the swim-in, the close-up is skipped and the wrasse
                        // goes straight out.
                        _castVisitPhase = part ? 3 : 2;
                        _castVisitU = 0f;
                        _castVisitT = 0f;
                        _castVisitOff = Vector3.zero;
                    }
                    break;
                }
                case 2:          // the close-up: a slow drift at the glass itself
                {
                    float t = _castVisitT;
                    // At the glass the fish sways ±0.18 along `_castVisitAlong` and ±0.05
                    // vertically, and yaws ±6° about `_castVisitDir`.
                    Vector3 pt = _castVisitHold + _castVisitAlong * (0.18f * Mathf.Sin(0.5f * t))
                                 + Vector3.up * (0.05f * Mathf.Sin(0.9f * t));
                    Vector3 dd = Quaternion.AngleAxis(6f * Mathf.Sin(0.7f * t), Vector3.up) * _castVisitDir;
                    CastPose(_castWrasseKind, r0, b, pt, dd, dt, 2f, 0f, 0.22f, 1f);
                    // The offset from the out curve's first point lets the way out begin exactly
                    // where the fish drifts.
                    if (part) { _castVisitPhase = 3; _castVisitU = 0f; _castVisitOff = pt - _castOut[0]; }
                    break;
                }
                case 3:          // out: back to his round
                {
                    // The out speed is at least `YColRank` and starts at a third of that, reaching
                    // full by U 0.6.
                    float rate = Mathf.Max(YColRank, _castVisitSpeed) * Mathf.Clamp01((_castVisitU + 0.3f) / 0.9f);
                    Vector3 pt = CastCurve(_castOut, _castVisitU, out Vector3 d)
                                 + _castVisitOff * Mathf.Clamp01(1f - _castVisitU / 0.6f);
                    _castVisitU += rate * dt / Mathf.Max(0.25f, d.magnitude);
                    CastPose(_castWrasseKind, r0, b, pt, d, dt, 4f, 6f, ShaftT + 0.5f * rate, 1f);
                    if (_castVisitU >= 5.999f) { CastVisitEnd(r, b); return; }
                    break;
                }
                case 4:          // turned back early: retrace the way in, easing up to speed
                {
                    // The clock also advances once per frame at the top of the visit code, so in
                    // this phase it moves 2·dt per frame.
                    _castVisitT += dt;
                    Vector3 pt = CastCurve(_castIn, _castVisitU, out Vector3 d);
                    // U runs back toward 0 at `YColRank`, scaled by `Smooth` of the phase clock so
                    // it eases up to speed.
                    _castVisitU -= YColRank * Smooth(0.2f, 1.1f, _castVisitT)
                                   * dt / Mathf.Max(0.25f, d.magnitude);
                    // The heading is the reversed tangent, so the fish faces back along the way it
                    // came.
                    CastPose(_castWrasseKind, r0, b, pt, -d, dt, 3.5f, 6f, 1f, 1f);
                    if (_castVisitU <= 0f) { CastVisitEnd(r, b); return; }
                    break;
                }
                // Any phase value other than 1–4 ends the visit at once.
                default:
                    CastVisitEnd(r, b);
                    return;
            }
            // The runner takes the body's pose so the wrasse resumes its round from where the
            // visit left it.
            r.pos = b.pos;
            r.fwd = b.fwd;
        }

        /// <summary>
        /// Restores the saved `at`, hands the body back through `CastRelease`, clears the visit and
        /// blocks a new one for 6 s.
        /// </summary>
        static void CastVisitEnd(Runner r, CastBody b)
        {
            r.at = _castVisitAt;
            CastRelease(r, b);
            _castVisit = -1;
            _castVisitPhase = 0;
            _castVisitCool = SeaT + 6f;
        }

        // --- the three groupers, each at its hold ---------------------------------------------------------

        static void CastBuildGroupers()
        {
            // The grouper material; its parameters go straight to `SeaFishMat`.
            Material mat = SeaFishMat("DamFishGrouper", SeaOwn(GrouperSkin()),
                YStartLat, 0.12f, FinSink, 0.9f, 0.08f, 0f, 1f, 1.75f, 0.3f);
            // One kind with three instances, indexed 0–2 by the `g` loops below.
            _castGrouper = SeaKind("grouper", GrouperMesh(), mat, 3);
            Vector3 g0 = TubePolar(0.7538464f, 17.5f, 0f);
            Vector3[] ats = { new Vector3(54.5f, Yw(-12.2f), MegU0),
                              new Vector3(DishV0, Yw(-11f), 34.5f), new Vector3(g0.x, Yw(-13.2f), g0.z) };
            for (int g = 0; g < 3; g++)
            {
                // Each hold is lifted to at least 0.62 above `CastTop` there. The room left above
                // that floor, capped at 1.5, is how far the grouper may later sink; a hold that
                // had to be lifted gets room 0.
                Vector3 a = ats[g]; float top = CastTop(a.x, a.z, 1.3f) + 0.62f;
                a.y = Mathf.Max(a.y, top); _castGrouperAt[g] = a;
                _castGrouperRoom[g] = Mathf.Clamp(a.y - top, 0f, 1.5f);
                CastCheck(a, 0.55f, 0.42f);
            }
        }

        /// <summary>A new round: the groupers back up at their holds, facing toward his route.</summary>
        static void CastGroupersOpening()
        {
            // Each grouper's sink is reset and it is posed at its hold with dt 0, facing the route
            // point nearest it in s.
            for (int g = 0; g < 3; g++)
            {
                _castGrouperSink[g] = 0f;
                CastBody b = _castGrouperB[g];
                b.has = false;
                if (_castGrouper != null)
                {
                    Vector3 at = _castGrouperAt[g];
                    Vector3 o = RouteAt(RouteS(at), out _, out _) - at; o.y = 0f;
                    // When that route point lies almost straight above or below the hold, the
                    // flattened direction vanishes, and `Vector3.back` is used instead.
                    CastPose(_castGrouper, g, b, at, o.sqrMagnitude > 1e-4f ? o : Vector3.back, 0f, 1f, 0f, 0.3f, 1f);
                }
            }
        }

        static void CastGrouperStep(float dt)
        {
            if (_castGrouper == null) return;
            for (int g = 0; g < 3; g++)
            {
                CastBody b = _castGrouperB[g];
                // While `_castAwayFirst` is set, each grouper sinks toward its room at 0.6 m/s;
                // otherwise it rises back to 0 at 0.4 m/s.
                _castGrouperSink[g] = Mathf.MoveTowards(_castGrouperSink[g], _castAwayFirst ? _castGrouperRoom[g] : 0f,
                    (_castAwayFirst ? 0.6f : 0.4f) * dt);
                // a slow wander about the hold; they turn to face him when he is within 30 m
                float th = SeaT;
                // The wander is ±0.3 in x and z and ±0.1 in y, phase-shifted per grouper. The sink
                // lowers the hold, and the surge at the hold's z pushes it back.
                Vector3 hold = _castGrouperAt[g] + new Vector3(Mathf.Sin(th * 0.21f + g * 2.1f) * 0.3f, Mathf.Sin(th * 0.17f + g) * 0.1f, Mathf.Cos(th * 0.16f + g * 1.3f) * 0.3f) + Vector3.down * _castGrouperSink[g] + Vector3.back * (0.4f * CastSurge(_castGrouperAt[g].z));
                Vector3 d2 = SeaEye - hold; d2.y = 0f;
                float flat = d2.sqrMagnitude;
                // Squared flat distance between 1 and 900 means between 1 m and 30 m; outside that
                // the grouper keeps its current heading, flattened.
                Vector3 want = flat > 1f && flat < 900f ? d2 : new Vector3(b.fwd.x, 0f, b.fwd.z);
                CastPose(_castGrouper, g, b, hold, want, dt, 0.9f, 0f, 0.3f, 1f);
            }
        }

        // --- the barracuda school -------------------------------------------------------------------------

        static void CastBuildBarracuda(int n)
        {
            Texture2D skin = SeaOwn(CastBarracudaSkin());
            Material mat = SeaFishMat("DamFishBarracuda", skin, 1.3f, 0.035f, 0.9f, YColRank, 1.1f, 0f, 1f, 1.6f, 0.3f);
            _castCuda = SeaKind("barracuda", CastBarracudaMesh(), mat, n);
            // Per-fish arrays sized to the school; the Step and At routines index them by fish.
            _castCudaTh = new float[n]; _castCudaR = new float[n]; _castCudaH = new float[n]; _castCudaPh = new float[n];
            _castCudaDelay = new float[n]; _castCudaQ = new float[n]; _castCudaQMax = new float[n]; _castCudaEase = new float[n];
            _castCudaFwd = new Vector3[n]; _castCudaWas = new Vector3[n];
            // A fixed seed gives the same school layout on every build.
            System.Random r = new System.Random(762410);
            int cols = (n + 1) / 2;
            for (int i = 0; i < n; i++)
            {
                // Fish alternate between two columns; `pos` is the slot along the column.
                int col = i % 2, pos = i / 2;
                // two columns, staggered along the tube, with a little jitter
                float q = 54.4f + (cols > 1 ? pos * (9.2f / (cols - 1)) : 4.6f) + col * 0.55f
                          + ((float)r.NextDouble() - 0.5f) * 0.25f;
                // Converts that s into the tube angle, the inverse of the `42.199997 + Th·13` used
                // to find the fish nearest him; s is capped at 64.2 first.
                _castCudaTh[i] = (Mathf.Min(q, 64.2f) - 42.199997f) / 13f;
                _castCudaR[i] = 16.55f + col * 0.5f;
                _castCudaH[i] = 1.5f + (col == 0 ? -0.12f : 0.12f) + ((float)r.NextDouble() - 0.5f) * 0.16f;
                _castCudaPh[i] = (float)r.NextDouble() * 6.28f;
                _castCudaDelay[i] = (float)r.NextDouble() * 0.15f;
                // Since `CastCudaAt` advances the angle by q/R, this is the arc length from the
                // fish's start angle to the end angle 2.042035.
                _castCudaQMax[i] = (2.042035f - _castCudaTh[i]) * _castCudaR[i]; // each one's own way down
                Vector3 sp = CastCudaAt(i, 0f, 0f);
                float floor2 = CastTop(sp.x, sp.z, 0.8f) + 0.9f; // kept clear of the floor below
                // A start point lower than 0.9 above the floor is raised by lifting this fish's
                // height.
                if (sp.y < floor2) _castCudaH[i] += floor2 - sp.y;
                CastCheck(CastCudaAt(i, 0f, 0f), 0.35f, 0.15f);
            }
        }

        static Vector3 CastCudaAt(int i, float q, float ease)
        {
            // Easing aside pushes the fish up to 0.6 further out in radius; the angle advances by
            // arc length q over the base radius.
            float rr = _castCudaR[i] + 0.6f * ease;
            float th = _castCudaTh[i] + q / _castCudaR[i];
            Vector3 p = TubePolar(th, rr, _castCudaH[i]);
            float dgd = th * 57.29578f;
            // Past 100° the fish sinks toward `Yw(-20)`, blended by `Smooth` between 100° and
            // `CastCudaDive1`.
            if (dgd > 100f) p.y = Mathf.Lerp(p.y, Yw(-20f), Smooth(100f, CastCudaDive1, dgd));
            return p;
        }

        /// <summary>A new round: the whole school back at its start, idle.</summary>
        static void CastCudaOpening()
        {
            if (_castCuda == null) return;
            // Resets to state 0 and shows the kind again, with every fish at q 0 facing
            // `CastCudaNE` at idle swim 0.3.
            _castCudaState = 0; _castCudaT = 0f; _castCuda.off = false;
            for (int i = 0; i < _castCuda.count; i++)
            {
                _castCudaQ[i] = 0f; _castCudaEase[i] = 0f;
                _castCudaFwd[i] = CastCudaNE; _castCudaWas[i] = CastCudaAt(i, 0f, 0f);
                _castCuda.m[i] = Pose(_castCudaWas[i], CastCudaNE, 0f, 1f); _castCuda.swim[i] = 0.3f;
            }
        }

        /// <summary>Per-frame: 0 idle (the three nearest him ease aside) → 1 turn → 2 dive down the tube, each
        /// on its own delay → 3 all gone → 4 back up when he returns.</summary>
        static void CastCudaStep(float dt)
        {
            // Returns when the school has no kind; the state machine changes state first, then
            // poses each fish.
            if (!(_castCuda is Kind K)) return;
            int N = K.count;
            switch (_castCudaState)
            {
                case 0:
                    // The school reacts only after `_castAway` has held for half a second.
                    if (_castAway && _castAwayT >= 0.5f) { _castCudaState = 1; _castCudaT = 0f; }
                    break;
                case 1:
                    _castCudaT += dt;
                    // If he is no longer away, the turn aborts into the return state.
                    if (!_castAway) { _castCudaState = 4; _castCudaT = 0f; }
                    else if (_castCudaT >= 2.4f) { _castCudaState = 2; _castCudaT = 0f; }
                    break;
                case 2:
                    _castCudaT += dt;
                    if (!_castAway) { _castCudaState = 4; _castCudaT = 0f; }
                    break;
                case 3:   // all gone: come back once he is back
                    if (!_castAway) { _castCudaState = 4; _castCudaT = 0f; K.off = false; }
                    break;
                case 4:   // back up to the tube exactly as far as each one got
                    _castCudaT += dt;
                    // Going away again resumes the dive with the clock at 0.5. That is past every
                    // start delay, which is at most 0.3 once doubled, so all fish move at once.
                    if (_castAway) { _castCudaState = 2; _castCudaT = 0.5f; }
                    break;
            }
            // When every fish is gone, no poses are written and the kind stays off.
            if (_castCudaState == 3) return;
            // the three nearest him, each with its own ease
            for (int k = 0; k < 3; k++) { _castCudaNear[k] = -1; _castCudaNearD[k] = 2.5f; }
            // The slots are only filled while idle in zone 2; in other states every fish's ease
            // target is 0, so any fish still eased aside drifts back.
            if (_castCudaState == 0 && SeaZone == 2)
                for (int i = 0; i < N; i++)
                {
                    // The distance in s between this fish's start and him; only fish within 2.5
                    // can take a slot.
                    float d = Mathf.Abs(42.199997f + _castCudaTh[i] * 13f - SeaHimS);
                    // An insertion into three slots kept sorted by distance: nearer entries shift
                    // the farther ones down, and the last slot drops off.
                    for (int k = 0; k < 3; k++) if (d < _castCudaNearD[k])
                        { for (int m = 2; m > k; m--) { _castCudaNear[m] = _castCudaNear[m - 1]; _castCudaNearD[m] = _castCudaNearD[m - 1]; }
                          _castCudaNear[k] = i; _castCudaNearD[k] = d; break; }
                }
            int done = 0;
            float th = SeaT;
            for (int i = 0; i < N; i++)
            {
                // The ease target comes from `Smooth(2.5, 1.2, d)` for the three slotted fish, and
                // is 0 for all others.
                float tgt = (SeaZone == 2 && (_castCudaNear[0] == i || _castCudaNear[1] == i || _castCudaNear[2] == i))
                    ? Smooth(2.5f, 1.2f, Mathf.Abs(42.199997f + _castCudaTh[i] * 13f - SeaHimS)) : 0f;
                _castCudaEase[i] = Mathf.MoveTowards(_castCudaEase[i], tgt, dt * YColRank);
                float qOld = _castCudaQ[i];
                if (_castCudaState == 2)
                    _castCudaQ[i] = Mathf.Min(qOld + 5.0f * Smooth(0f, 0.5f, _castCudaT - _castCudaDelay[i] * 2f) * dt, _castCudaQMax[i]);
                else if (_castCudaState == 4)
                    _castCudaQ[i] = Mathf.Max(0f, qOld - 3.0f * dt);
                float q = _castCudaQ[i];
                bool mov = Mathf.Abs(q - qOld) > 1e-5f;
                // A fish at the end of its way is counted and parked far below, at y -9999,
                // instead of posed.
                if (_castCudaState == 2 && q >= _castCudaQMax[i] - 0.001f)
                {
                    done++;
                    K.m[i] = Matrix4x4.TRS(
                        W(new Vector3(_castCudaWas[i].x, -9999f, _castCudaWas[i].z)), Quaternion.identity, Vector3.one);
                    continue;
                }
                float ph = _castCudaPh[i];
                // `inlet` falls from 1 to 0 as q goes from 0 to 3, so the ease, sway and surge
                // apply only near the start.
                float inlet = 1f - Smooth(0f, 3f, q);
                Vector3 p = CastCudaAt(i, q, _castCudaEase[i] * inlet) + (CastCudaNE * (0.15f * Mathf.Sin(th * 0.31f + ph))
                    + Vector3.up * (0.06f * Mathf.Sin(th * 0.23f + ph * 1.7f)) + Vector3.back * (0.6f * CastSurge(CastCudaAt(i, q, _castCudaEase[i] * inlet).z))) * inlet;
                Vector3 f = _castCudaFwd[i];
                float spd;
                if (_castCudaState == 1)
                {
                    // In the turn, each fish swings from `CastCudaNE` to `Vector3.left` over 0.25
                    // s after its own delay, its swim rising from 0.3 to 0.8.
                    float tk = Smooth(_castCudaDelay[i], _castCudaDelay[i] + 0.25f, _castCudaT);
                    f = Vector3.Slerp(CastCudaNE, Vector3.left, tk).normalized;
                    spd = 0.3f + 0.5f * tk;
                }
                else if (mov)
                {
                    Vector3 want = p - _castCudaWas[i];
                    // A moving fish turns toward its actual motion with an exponential rate of 10
                    // per second; a zero step leaves the heading as it is.
                    if (want.sqrMagnitude > 1e-8f) f = Vector3.Slerp(f, want.normalized, 1f - Mathf.Exp(-dt * 10f)).normalized;
                    spd = _castCudaState == 2 ? 2.2f : 1.3f;
                }
                else if (_castCudaState == 2) { spd = 0.8f; }
                else { f = Vector3.Slerp(f, CastCudaNE, 1f - Mathf.Exp(-dt * 2.5f)).normalized; spd = 0.3f; }
                float deg = (_castCudaTh[i] + q / _castCudaR[i]) * 57.29578f;
                // The last pose argument fades by up to `FinSink` between 108° and 117° down the
                // tube.
                float fade = 1f - FinSink * Smooth(108f, 117f, deg);
                _castCudaWas[i] = p; _castCudaFwd[i] = f;
                K.m[i] = Pose(p, f, 0f, fade);
                K.swim[i] = spd;
            }
            if (_castCudaState == 2 && done == N) { _castCudaState = 3; K.off = true; }       // all gone
            // The school goes idle only after at least 1 s of return, once every fish is back at q
            // 0 and facing within a dot of 0.995 of `CastCudaNE`.
            if (_castCudaState == 4 && _castCudaT > 1f)
            {
                bool back = true;
                for (int i = 0; i < N && back; i++)
                    back = _castCudaQ[i] <= 0f && Vector3.Dot(_castCudaFwd[i], CastCudaNE) > 0.995f;
                if (back) _castCudaState = 0;
            }
        }

        // --- the jellyfish on the pane ---------------------------------------------------------------------

        static int CastBuildJellies(int n, out int placed, out int tries)
        {
            // Without the jelly shader, nothing is built and 0 is returned; otherwise n comes
            // back, with `placed` counting the random placements that succeeded and `tries`
            // counting all attempts.
            tries = 0; placed = 0;
            Shader shader = SeaShader("Swing/SeaJelly");
            if (shader == null) { return 0; }
            // Instancing is on because every jelly draws from the one kind's matrix array.
            Material mat = new Material(shader) { name = "DamFishJelly", enableInstancing = true };
            // The multiply by 1.4 also scales alpha, from 0.55 to 0.77.
            mat.SetColor("_Color", new Color(0.85f, 0.6f, 1f, 0.55f) * 1.4f);
            _castJelly = SeaKind("jellyfish", JellyMesh(), mat, n);
            _castJellyAt = new Vector3[n]; _castJellyIn = new Vector3[n];
            _castJellyRate = new float[n]; _castJellySize = new float[n];
            // A fixed seed gives the same jellies on every build.
            System.Random r = new System.Random(0x1e11);
            // each one placed at random along the glass, clear of walls and kept apart; a fixed spot if none clears
            for (int i = 0; i < n; i++)
            {
                float size = Mathf.Lerp(0.3f, 0.5f, (float)r.NextDouble()) / 0.76f;   // universal 0.3–0.5: 0.39–0.66
                _castJellySize[i] = size;
                _castJellyRate[i] = 0.05f + (float)r.NextDouble() * 0.05f;           // each on its own clock
                bool ok = false;
                // Up to 60 random spots for each jelly: s from 56 to 66, angle from 0.42π to
                // 0.97π, height from 1.5 to 5.
                for (int t = 0; t < 60 && !ok; t++)
                {
                    tries++;
                    float s = 56f + (float)r.NextDouble() * 10f;
                    float th = Mathf.PI * (0.42f + (float)r.NextDouble() * 0.55f);
                    float height = 1.5f + (float)r.NextDouble() * 3.5f;
                    Vector3 p = GlassAt(s, th, height, out Vector3 _, out Vector3 inw);
                    if (CastJellyClear(p, size))
                    {
                        // keep them apart
                        bool apart = false;
                        // A spot within 0.8 of any earlier jelly is rejected.
                        for (int o = 0; o < i && !apart; o++) apart = (_castJellyAt[o] - p).sqrMagnitude < 0.8f * 0.8f;
                        if (!apart) { _castJellyAt[i] = p; _castJellyIn[i] = -inw; ok = true; }
                    }
                }
                if (!ok)
                {
                    // The fallback spot is at s `56 + i%10`, angle π/2 and a height stepped by
                    // `i%9`. It is registered with `CastCheck` rather than tested for clearance.
                    Vector3 p = GlassAt(56f + (i % 10), Mathf.PI * 0.5f, 3.2f + 0.08f * (i % 9), out Vector3 outw, out Vector3 in2);
                    _castJellyAt[i] = p; _castJellyIn[i] = -in2;
                    CastCheck(p, 0.6f, 1.75f * size);
                }
                else placed++;
            }
            return n;
        }

        /// <summary>Whether a jelly of this size at p sits clear: off the keep-outs and walls, inside the
        /// cavern, under the roof and above the floor.</summary>
        static bool CastJellyClear(Vector3 p, float size)
        {
            // Both a keep-out reason and a wall hit reject the spot.
            if (SeaKeepOutWhy(p, 0.6f, false) != null || CastWall(p, 0.8f)) return false;
            if (!InCavern(p.x, p.z, 1.5f)) return false;
            if (p.y + 0.8f > -7.7526627f) return false;      // under the roof
            float rad = 1.7f * size + 0.5f;                  // the body's reach plus clearance
            // The center must clear the floor by `1.7·size + 0.5` plus 0.3; e.g. size 0.5 needs
            // 1.65 above `CastTop`.
            return p.y - rad > CastTop(p.x, p.z, 0.7f) + 0.3f;
        }

        static void CastJellyStep()
        {
            Kind k = _castJelly;
            if (k == null) return;
            float reveal = SeaRevealAge;
            for (int i = 0; i < k.count; i++)
            {
                // Each jelly's clock runs at its own rate, offset by 1.7 per index so neighbours
                // are out of step.
                float t = SeaT * _castJellyRate[i] + i * 1.7f;
                Vector3 p = _castJellyAt[i] + new Vector3(Mathf.Sin(t) * 0.25f, Mathf.Sin(t * 0.6f + i) * 0.45f, Mathf.Cos(t * 0.8f) * 0.25f);
                // just after a close-up vanishes they swell in from the glass and settle back
                if (reveal >= 1.5f && reveal < 5f)
                {
                    // The start is staggered by up to 0.3 s by `i%7`; the push along
                    // `_castJellyIn` follows a half sine, peaking at 0.5 midway through its 3 s.
                    float u = Mathf.Clamp01((reveal - 1.5f - 0.05f * (i % 7)) / 3f);
                    p += _castJellyIn[i] * (0.5f * Mathf.Sin(Mathf.PI * u));
                }
                // The jelly pitches ±8° and spins 20° per unit of its clock, under `_rot`, and is
                // scaled uniformly by its size.
                k.m[i] = Matrix4x4.TRS(W(p), _rot * Quaternion.Euler(Mathf.Sin(t * 1.3f) * 8f, t * 20f, 0f), Vector3.one * _castJellySize[i]);
            }
        }

        // --- meshes ----------------------------------------------------------------------------------------

        static Mesh CastTurtleMesh()
        {
            // Eleven rows of four values are passed to `FishLoft` with 10 and the four flipper
            // outlines.
            float[,] rings = {
                { 0.01f, 0.022f, 0.02f, 0f }, { 0.04f, 0.045f, 0.04f, 0.002f }, { 0.09f, 0.055f, 0.048f, 0.004f },
                { 0.15f, 0.045f, 0.04f, 0f }, { 0.2f, 0.11f, 0.05f, 0.004f }, { 0.28f, 0.22f, 0.095f, 0.012f },
                { 0.42f, 0.285f, 0.125f, 0.018f }, { 0.57f, 0.275f, 0.118f, 0.016f }, { 0.72f, 0.21f, 0.09f, 0.01f },
                { 0.84f, 0.12f, 0.055f, 0.004f }, { 0.92f, 0.04f, 0.025f, -0.004f } };
            List<Vector3[]> fins = new List<Vector3[]>();
            // front flippers
            fins.Add(new[] { V3(0.17f, -0.01f, 0.24f), V3(0.36f, -0.02f, 0.19f), V3(0.54f, -0.03f, 0.08f), V3(0.6f, -0.035f, -0.03f), V3(0.42f, -0.025f, 0.03f), V3(0.2f, -0.015f, 0.12f) });
            // The left flipper mirrors the right in x, with its points listed in reverse so the
            // mirrored outline keeps the same turning direction.
            fins.Add(new[] { V3(-0.17f, -0.01f, 0.24f), V3(-0.2f, -0.015f, 0.12f), V3(-0.42f, -0.025f, 0.03f), V3(-0.6f, -0.035f, -0.03f), V3(-0.54f, -0.03f, 0.08f), V3(-0.36f, -0.02f, 0.19f) });
            // rear flippers
            fins.Add(new[] { V3(0.13f, -0.015f, -0.27f), V3(0.27f, -0.025f, -0.31f), V3(0.29f, -0.025f, -0.4f), V3(0.13f, -0.015f, -0.37f) });
            fins.Add(new[] { V3(-0.13f, -0.015f, -0.27f), V3(-0.13f, -0.015f, -0.37f), V3(-0.29f, -0.025f, -0.4f), V3(-0.27f, -0.025f, -0.31f) });
            return FishLoft("DamFishTurtle", 1.3f, rings, 10, fins, Color.white);
        }

        static Mesh CastBarracudaMesh()
        {
            // Eight rows of four values are passed to `FishLoft` with 8 and the fin outlines.
            float[,] rings = {
                { 0.012f, 0.006f, 0.008f, -0.004f }, { 0.08f, 0.018f, 0.024f, -0.003f }, { 0.18f, 0.032f, 0.04f, 0f },
                { 0.32f, 0.04f, 0.052f, 0.002f }, { 0.5f, 0.041f, 0.054f, 0.003f }, { 0.66f, 0.035f, 0.046f, 0.003f },
                { 0.8f, 0.022f, 0.03f, 0.002f }, { 0.9f, 0.012f, 0.018f, 0.001f } };
            List<Vector3[]> fins = new List<Vector3[]>();
            // tail, upper and lower lobe
            fins.Add(new[] { V3(0f, 0.012f, -0.4f), V3(0f, 0.1f, -0.5f), V3(0f, 0.034f, -0.455f) });
            fins.Add(new[] { V3(0f, -0.012f, -0.4f), V3(0f, -0.1f, -0.5f), V3(0f, -0.034f, -0.455f) });
            // Three more midline fins, all at x 0: two on the back and one beneath.
            fins.Add(new[] { V3(0f, 0.052f, 0.1f), V3(0f, 0.105f, 0.05f), V3(0f, 0.054f, 0.015f) });
            fins.Add(new[] { V3(0f, 0.046f, -0.16f), V3(0f, 0.1f, -0.21f), V3(0f, 0.04f, -0.25f) });
            fins.Add(new[] { V3(0f, -0.046f, -0.17f), V3(0f, -0.095f, -0.22f), V3(0f, -0.036f, -0.26f) });
            // side fins
            fins.Add(new[] { V3(0.035f, -0.015f, 0.22f), V3(0.075f, -0.05f, 0.15f), V3(0.035f, -0.03f, 0.17f) });
            fins.Add(new[] { V3(-0.035f, -0.015f, 0.22f), V3(-0.075f, -0.05f, 0.15f), V3(-0.035f, -0.03f, 0.17f) });
            return FishLoft("DamFishBarracuda", 1.3f, rings, 8, fins, Color.white);
        }
    }
}
