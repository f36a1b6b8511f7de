/*
 * Drives the bear's four paws over a climbable face and builds the idle and action poses. BearPaw
 * runs a per-paw hold-or-swing cycle. A holding paw is released when its beat wraps, when it is
 * out of reach, when its hold normal is awkward, or when it is in the forward sweep. The released
 * paw is then flown to a target that BearHoldFor picks, BearWithin pulls into reach and FaceMap
 * turns into a point, normal and forward. Per-paw arrays indexed by i carry hold, start and target
 * state between calls. Make builds every pose from Stand, and Clocks advances the phase counters
 * that Make reads.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingBeastRig
    {
        /// <summary>
        /// Paws 0 and 1 are front (i &lt; 2) and 2 and 3 are hind; even i is the side with sign -1.
        /// Results go to _bfAt, _bfNn, _bfFf, _bfCY, _bfPhi and _bfCurl. planting is true only on
        /// the call where a swing lands on a target whose normal has y below 0.5.
        /// </summary>
        private void BearPaw(int i, Vector3 joint, float dt, out bool planting)
        {
            planting = false;
            bool front = i < 2;
            float s = size;
            // reach is the span of the two upper segments and earlier is the next segment, both
            // scaled by size; earlier serves as extra slack in the release limit.
            float reach   = (front ? a.Hum + a.Rad : a.Fem + a.Tib) * s;
            float earlier = (front ? a.Mc : a.Mt) * s;
            Vector3 N = _bfN;
            // Signed distance of the joint from faceAt along the face normal _bfN; negative means
            // the joint is behind the face plane.
            float frontness   = Vector3.Dot(joint - faceAt, N);
            // At or below faceTop, over is the joint height floored at faceBase. Above it and
            // behind the plane, over grows by the distance behind: joint.y = faceTop + 0.3 with
            // frontness -0.2 gives faceTop + 0.2. Otherwise it stays at faceTop.
            float over        = joint.y <= faceTop ? Mathf.Max(joint.y, faceBase)
                              : frontness < 0f ? faceTop - frontness : faceTop;
            // The ramp argument is 0 at the top edge and 1 half a size above it, so onTop measures
            // how far over the top the joint has gone.
            float onTop = Smooth((over - faceTop) / (0.5f * s));
            // The lip value rises as the paw's current contact height nears the top edge, starting
            // 0.1 size below it. It is multiplied by (1 - onTop) so it fades once the body is over
            // the top.
            _bfLip[i]  = Smooth((_bfCY[i] - faceTop + 0.1f * s) / (0.2f * s)) * (1f - onTop);
            // Eases towards 1 over 0.22 * Tk seconds and is capped at 1; it blends phi and curl
            // away from _bfPhi0 and _bfCurl0.
            _bfEase[i] = Mathf.Min(1f, _bfEase[i] + dt / (0.22f * Tk));
            if (!_bfSw[i])
            {
                // Face drift direction with a dead zone of ±0.03: above it gives 1, below it gives
                // -1, inside it gives 0.
                int away = _bfRate > 0.03f ? 1 : _bfRate < -0.03f ? -1 : 0;
                // Starting from nowhere is not a direction: a front paw held
                // below a wide face with no drift steps forwards.
                bool inSweep = front && !faceOver
                            && _bfHY[i] < faceBase && _faceW > FaceSwing
                            && frontness < 0.8f * reach;
                // The forward step is forced only when the drift is inside the dead zone, so a
                // real backward drift still wins.
                if (inSweep && away == 0) away = 1;
                // Preferred hold for the current drift, then lowered until the padded point is
                // within reach of the joint.
                BearHoldFor(i, over, frontness, onTop, away, out float fx, out float fy);
                BearWithin(i, joint, fx, ref fy);
                // theirBeat is the same paw's beat one _bfDc step earlier on the face cycle.
                float myBeat   = Frac(faceCyc + BearBeat[i]);
                float theirBeat = Frac(faceCyc - _bfDc + BearBeat[i]);
                // quitsNow catches the beat wrapping across its cycle boundary on this step. With
                // _bfDc > 0, myBeat should exceed theirBeat, so it being more than 0.5 below (say
                // 0.02 against 0.97) means a wrap; the negative case is mirrored.
                bool quitsNow = _bfDc > 0f && myBeat < theirBeat - 0.5f
                             || _bfDc < 0f && myBeat > theirBeat + 0.5f;
                // Face-coordinate distance between the preferred hold and the current one; it
                // gates release so small corrections never start a step.
                float saidMove = Mathf.Abs(fy - _bfHY[i]) + Mathf.Abs(fx - _bfHX[i]);
                // Distance from the joint to the current hold lifted a.Pad * size off the surface
                // along its normal.
                float gone  = (_bfHold[i] + _bfHN[i] * (a.Pad * s) - joint).magnitude;
                // The limit allows 0.96 of reach plus 0.85 of the next segment when the hold lies
                // above over, and only 0.1 of it otherwise.
                float limit = 0.96f * reach
                            + (_bfHY[i] > over ? 0.85f : 0.1f) * earlier;
                bool outOfReach = gone > limit;
                // True only when all three components of the hold normal fall below MaulShake1:
                // up, along the face normal, and the absolute sideways one.
                bool vertical = _bfHN[i].y < MaulShake1
                             && Vector3.Dot(_bfHN[i], N) < MaulShake1
                             && Mathf.Abs(Vector3.Dot(_bfHN[i], _bfR)) < MaulShake1;
                // i ^ 1 is the other paw of the same pair (0 with 1, 2 with 3).
                bool otherAway = _bfSw[i ^ 1];
                // && binds tighter than ||. A beat wrap alone releases once the wanted move
                // exceeds 0.15 size. Reach, normal or sweep triggers need only 0.1 size, but wait
                // while the partner paw swings unless the paw is beyond 1.06 times the limit.
                if (quitsNow && saidMove > 0.15f * s
                    || (outOfReach || vertical || inSweep)
                       && saidMove > 0.1f * s && (!otherAway || gone > 1.06f * limit))
                {
                    _bfSw[i] = true;
                    _bfU[i]  = 0f;
                    _bfGo[i] = away;
                    // MinValue marks the target as not yet computed, so the swing branch computes
                    // it on its first step even if u is already past 0.86.
                    _bfTY[i] = float.MinValue;
                    // Records which band the target starts in: above the top (1), below the base
                    // (-1) or on the face (0). The swing keeps re-aimed targets inside that band.
                    _bfSide[i] = fy > faceTop ? 1 : fy < faceBase ? -1 : 0;
                    // Snapshot of the hold the swing leaves from; the curve interpolates from
                    // these fixed values while the target may move.
                    _bfFrom[i]  = _bfHold[i];
                    _bfFromN[i] = _bfHN[i];
                    _bfFromF[i] = _bfHF[i];
                    _bfFX[i] = _bfHX[i];
                    _bfFY[i] = _bfHY[i];
                    float moved = Mathf.Abs(_bfRate);
                    float T = Tk;
                    // Duration is 0.18 divided by the drift speed; with no drift (0.001 or less)
                    // it is 1. The result is clamped to [0.11 Tk, FaceSwing Tk], so a speed of 0.9
                    // gives 0.2 before clamping.
                    _bfDur[i] = Mathf.Clamp(
                        moved > 0.001f ? 0.18f / moved : 1f,
                        0.11f * T, FaceSwing * T);
                }
            }
            if (_bfSw[i])
            {
                // The 0.05 floor keeps the progress step finite if the duration is tiny.
                _bfU[i] += dt / Mathf.Max(0.05f, _bfDur[i]);
                float u = Mathf.Clamp01(_bfU[i]);
                // (u - 0.1) / 0.8 maps u = 0.1 to 0 and u = 0.9 to 1 before smoothing. Dip is a
                // sine bump that is 0 at both ends and 1 at mid-swing.
                float Mo = Smooth((u - 0.1f) / 0.8f);
                float Dip = Mathf.Sin(Mathf.PI * u);
                // The target is re-aimed every step until 86% of the swing, then frozen so the
                // landing point cannot jump at the end.
                if (u < 0.86f || _bfTY[i] == float.MinValue)
                {
                    BearHoldFor(i, over, frontness, onTop, _bfGo[i],
                        out _bfTX[i], out _bfTY[i]);
                    BearWithin(i, joint, _bfTX[i], ref _bfTY[i]);
                    float slide = 0.02f * s;
                    // Keeps the target 0.02 size inside its recorded band: above the top, below
                    // the base, or strictly between them.
                    _bfTY[i] = _bfSide[i] > 0
                        ? Mathf.Max(_bfTY[i], faceTop + slide)
                        : _bfSide[i] < 0
                            ? Mathf.Min(_bfTY[i], faceBase - slide)
                            : Mathf.Clamp(_bfTY[i],
                                faceBase + slide, faceTop - slide);
                    // Turns the face coordinates into a world point, normal and forward for the
                    // landing.
                    FaceMap(_bfTX[i], _bfTY[i], out _bfTo[i], out _bfToN[i],
                        out _bfToF[i]);
                }
                float tX = _bfTX[i], tY = _bfTY[i];
                Vector3 to = _bfTo[i], toN = _bfToN[i], toF = _bfToF[i];
                Vector3 from = _bfFrom[i], frN = _bfFromN[i];
                Vector3 N2 = Vector3.Slerp(frN, toN, Mo).normalized;
                // crossing means start and target lie on opposite sides of the top edge. edgeRound
                // also holds when they straddle faceRight or faceLeft.
                bool crossing = (_bfFY[i] > faceTop) != (tY > faceTop);
                bool edgeRound = crossing || !crossing && _bfFX[i] > faceRight != tX > faceRight
                                          || !crossing && (_bfFX[i] < faceLeft) != (tX < faceLeft);
                Vector3 at;
                if (edgeRound)
                {
                    Vector3 eP; Vector3 eN; Vector3 eF;
                    // The corner point is taken on the top edge midway in x for a top crossing.
                    // Otherwise it sits at the target x clamped to the sides, midway in y.
                    if (crossing)
                        FaceMap(0.5f * (_bfFX[i] + tX), faceTop, out eP, out eN, out eF);
                    else
                        FaceMap(Mathf.Clamp(tX, faceLeft, faceRight),
                            0.5f * (_bfFY[i] + tY), out eP, out eN, out eF);
                    // Control point pushed off the corner along the summed end normals by the mean
                    // distance of both ends from it, plus 0.1 size, so the curve clears the edge.
                    Vector3 mid = eP + (frN + toN) * (0.5f
                        * ((from - eP).magnitude + (to - eP).magnitude) + 0.1f * s);
                    // Quadratic Bézier from, mid, to at progress Mo, with a small 0.05 size lift
                    // along the blended normal that peaks mid-swing.
                    at = (1 - Mo) * (1 - Mo) * from + 2 * Mo * (1 - Mo) * mid
                        + Mo * Mo * to + N2 * (0.05f * s * Dip);
                }
                else
                {
                    // Straight path with an arc whose height is the larger of 0.07 size and a
                    // tenth of the step length. A 1.0 step with size 1 peaks 0.1 off the surface.
                    at = Vector3.Lerp(from, to, Mo)
                        + N2 * (Mathf.Max(0.07f * s, 0.1f * (to - from).magnitude) * Dip);
                }
                // Forward is blended, then flattened onto the plane of the blended normal. If it
                // collapses (sqrMagnitude ≤ 1e-6), the target forward is used instead.
                Vector3 ff = Vector3.ProjectOnPlane(
                    Vector3.Slerp(_bfFromF[i], toF, Mo), N2);
                _bfAt[i] = at;
                _bfNn[i] = N2;
                _bfFf[i] = ff.sqrMagnitude > 1e-6f ? ff.normalized : toF;
                // This contact height feeds the lip value on the next call.
                _bfCY[i] = Mathf.Lerp(_bfFY[i], tY, Mo);
                // The phi target leans from the limb's rest value towards 62 (front) or 52 (hind)
                // as the paw lifts, and is eased in from _bfPhi0.
                _bfPhi[i] = Mathf.Lerp(_bfPhi0[i],
                    Mathf.Lerp(front ? a.PhiF : a.PhiH,
                        front ? 62f : 52f, Dip), Smooth(_bfEase[i]));
                _bfCurl[i] = Mathf.Lerp(_bfCurl0[i],
                    8f * Mo + (front ? 30f : 18f) * Dip, Smooth(_bfEase[i]));
                // Landing: the target becomes the new hold, and planting reports a landing on a
                // surface whose normal has y below 0.5.
                if (u >= 1f)
                {
                    _bfSw[i] = false;
                    _bfHold[i] = to; _bfHN[i] = toN; _bfHF[i] = toF;
                    _bfHX[i] = tX; _bfHY[i] = tY;
                    planting = toN.y < 0.5f;
                    return;
                }
            }
            else
            {
                // A holding paw reports its hold unchanged. Curl eases to 8 on surfaces whose
                // normal has y below 0.5 and to 0 on flatter ones.
                _bfAt[i] = _bfHold[i];
                _bfNn[i] = _bfHN[i];
                _bfFf[i] = _bfHF[i];
                _bfCY[i] = _bfHY[i];
                _bfPhi[i] = Mathf.Lerp(_bfPhi0[i],
                    front ? a.PhiF : a.PhiH, Smooth(_bfEase[i]));
                _bfCurl[i] = Mathf.Lerp(_bfCurl0[i],
                    _bfHN[i].y < 0.5f ? 8f : 0f, Smooth(_bfEase[i]));
            }
        }

        /// <summary>
        /// Lowers face height y until the padded face point is within reach of the joint. Reach
        /// here is 0.93 of the two upper segments plus BladeSwing times the third. Each pass drops
        /// y by the overshoot plus 0.02 size, so an overshoot of 0.3 size lowers y by 0.32 size.
        /// After five passes y is left where it stands, even if still out of reach.
        /// </summary>
        private void BearWithin(int i, Vector3 joint, float x, ref float y)
        {
            bool front = i < 2;
            float s = size;
            float reach = 0.93f * (front ? a.Hum + a.Rad : a.Fem + a.Tib) * s
                + BladeSwing * (front ? a.Mc : a.Mt) * s;
            for (int t = 0; t < 5; t++)
            {
                FaceMap(x, y, out Vector3 p, out Vector3 n, out _);
                float gone = (p + n * (a.Pad * s) - joint).magnitude - reach;
                if (gone <= 0f) return;
                y -= gone + 0.02f * s;
            }
        }

        /// <summary>
        /// Chooses face coordinates for paw i from the joint height yJ (callers pass over), the
        /// outward distance outJ and the drift dir. y is an offset from yJ that is lerped between
        /// an on-face value and an over-the-top value by onTop.
        /// </summary>
        private void BearHoldFor(int i, float yJ, float outJ, float onTop, int dir,
            out float x, out float y)
        {
            bool front = i < 2;
            int sign = (i & 1) == 0 ? -1 : 1;
            float s = size;
            float reach   = (front ? a.Hum + a.Rad : a.Fem + a.Tib) * s;
            float earlier = (front ? a.Mc : a.Mt) * s;
            if (front)
            {
                // Front paws aim BearFaceReach of reach ahead when moving forward, slightly behind
                // when moving back, and 0.45 when still, plus the next segment.
                float ahead = dir > 0 ? BearFaceReach
                            : dir < 0 ? -0.05f : 0.45f;
                y = yJ + Mathf.Lerp(ahead * reach + earlier,
                                    (dir < 0 ? -0.1f : 0.35f) * reach, onTop);
            }
            else if (dir <= 0 && yJ < faceBase + 0.75f * s)
            {
                // A hind paw not moving forward with its joint low on the face is placed below
                // faceBase, at least 0.2 size down or further as the joint stands out.
                y = faceBase - Mathf.Max(0.2f * s, outJ - 0.04f * s);
            }
            else
            {
                // Other hind paws trail behind the joint: BearLipIn when moving forward, -0.62
                // reach when moving back, -0.28 when still.
                float ahead = dir > 0 ? BearLipIn
                            : dir < 0 ? -0.62f : -0.28f;
                y = yJ + Mathf.Lerp(ahead * reach,
                                    (dir < 0 ? -0.3f : 0.2f) * reach, onTop);
            }
            // Front paws spread by FaceSwing, widened by BearLipIn times the clamped faceHug. The
            // widening applies only when faceHugSide is zero or on the paw's own side; hind paws
            // spread by a fixed 0.28.
            float far = front ? FaceSwing + BearLipIn * Mathf.Clamp01(faceHug)
                              * (faceHugSide == 0f || Mathf.Sign(faceHugSide) == sign ? 1f : 0f)
                              : 0.28f;
            // x goes from that spread towards the standing paw's x as onTop rises, signed to the
            // paw's side and scaled by size.
            x = sign * Mathf.Lerp(far, front ? a.PawF.x : a.PawH.x, onTop) * s;
        }

        private void Break(float k)
        {
            // Adds an impulse scaled by 10 / sqrt(size) / 0.573, so larger bodies get less; with
            // size 4, k adds about 8.73 k.
            _brkV += k * (10f / Mathf.Sqrt(size)) / 0.573f;
        }

        private float LoadAt(int i, float lead, float stance)
        {
            // Leg i's phase in the stride; load is a half sine over the stance part and zero in
            // swing. With stance 0.6 and p 0.3, it gives sin(π/2) = 1.
            float p = Frac(_phase + lead + _offs[i]);
            return p < stance ? Mathf.Sin(Mathf.PI * p / stance) : 0f;
        }

        private float SpineLag(float omega, out float gain)
        {
            // Passes a fixed 0.5 as the second argument alongside omega.
            return _spine.Lag(omega, 0.5f, out gain);
        }
 
        // The head follows the direction it is looking rather than spinning
        // about the body's vertical, which would roll the ears over.
        private static Vector3 NeckRight(Vector3 d, Vector3 rightC)
        {
            // r is horizontal and perpendicular to d. flat is |up × d| / |d|, the sine of d's
            // angle from vertical, so it is near 0 when looking straight up or down.
            Vector3 r = Vector3.Cross(Vector3.up, d);
            float flat = r.magnitude / Mathf.Max(1e-6f, d.magnitude);
            // A near-vertical d gives no usable horizontal right, so the body right is used.
            r = r.sqrMagnitude > 1e-6f ? r.normalized : rightC;
            // The new right is trusted less as d nears vertical or as r turns away from the body
            // right; either factor pulls it back to rightC.
            r = Vector3.Slerp(rightC, r, Smooth(flat / BladeSwing)
                                       * Smooth((Vector3.Dot(r, rightC)
                                                + FaceSwing) / 0.6f));
            // A fixed FaceSwing share of the body right is always kept in the result.
            return Vector3.Lerp(r, rightC, FaceSwing).normalized;
        }
 
        // Two bones between a fixed root and a target. Where the target cannot
        // be reached it is pulled back within the limb's span.
        private static Vector3 Reach(Vector3 J, ref Vector3 D, float l1, float l2,
                              Vector3 hint)
        {
            // lo holds the longest allowed span (0.999 of l1 + l2) and hi the shortest (|l1 - l2|
            // + 1e-3). D is moved along the root line when it falls outside them.
            Vector3 v = D - J;
            float d = v.magnitude;
            float lo = (l1 + l2) * 0.999f;
            float hi = Mathf.Abs(l1 - l2) + 1e-3f;
            // A target on the root falls back to pointing down at the shortest span.
            if (d < 1e-5f) { v = Vector3.down; d = hi; }
            Vector3 n = v / d;
            if (d > lo) { d = lo; D = J + n * d; }
            else if (d < hi) { d = hi; D = J + n * d; }
            // The bend plane uses the hint's part perpendicular to the root-target line; if the
            // hint is parallel to it, a cross with world right is used.
            Vector3 w = hint - n * Vector3.Dot(hint, n);
            if (w.sqrMagnitude < 1e-8f) w = Vector3.Cross(n, Vector3.right);
            w.Normalize();
            // Law of cosines for the angle at the root, clamped for rounding. With l1 = l2 = 1 and
            // d = 1, c = 0.5, so the middle joint is 0.5 along n and 0.866 along w.
            float c = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2 * l1 * d), -1f, 1f);
            return J + n * (l1 * c) + w * (l1 * Mathf.Sqrt(1 - c * c));
        }
 
        // Damped harmonic step towards a moving target over dt.
        private static void Spring(ref float x, ref float v, float target,
                                   float omega, float zeta, float dt)
        {
            // Closed-form damped oscillation of the error e = x - target, with the target held
            // constant over dt.
            float e = x - target;
            // zeta of 1 or more floors 1 - zeta² at 1e-4, so wd becomes omega × 0.01 and the
            // formula stays finite.
            float wd = omega * Mathf.Sqrt(Mathf.Max(1e-4f, 1 - zeta * zeta));
            float g = Mathf.Exp(-zeta * omega * dt);
            float ch = Mathf.Cos(wd * dt), sh = Mathf.Sin(wd * dt);
            // B makes the derivative of e·cos + B·sin, under the decay, equal the current velocity
            // v at the start of the step.
            float B = (v + zeta * omega * e) / wd;
            float ne = g * (e * ch + B * sh);
            // nv is the time derivative of ne at dt, so velocity and position stay consistent for
            // the next call.
            float nv = g * (v * ch + sh * (-e * wd - zeta * omega * B));
            x = target + ne;
            v = nv;
        }

        // Ground height under a point; without a delegate, the feet's own height.
        private float Ground(Vector3 w)
        {
            // With no ground delegate, the feet's current height serves as flat ground everywhere.
            return ground != null ? ground(w) : feet.y;
        }
 
        // Per action, for coming into it and for leaving it.
        private float BlendTime(Do d, bool coming)
        {
            // The bear takes longer for Sit, Lie and Rear. Actions with no case, such as Eat, Dig
            // or Drink, use 0.32 both ways.
            bool bear = a.kind == Kind.Bear;
            switch (d)
            {
                case Do.Sit:   return coming ? (bear ? 0.55f : 0.35f) : FaceSwing;
                case Do.Lie:   return coming ? (bear ? 0.8f : 0.55f)
                                             : (bear ? 0.6f : BladeSwing);
                case Do.Sleep: return coming ? 1.1f : 0.6f;
                case Do.Rear:  return coming ? (bear ? 0.45f : FaceSwing) : 0.5f;
                case Do.Swim:  return 0.5f;
                case Do.Howl:  return coming ? 0.6f : 0.45f;
                case Do.Scratch: return 0.5f; case Do.Bow: return 0.18f;
                default: return 0.32f;
            }
        }

        // The standing pose; every other pose starts from it.
        // `deep` only matters for swimming.
        private Pose Stand()
        {
            // Every leg starts grounded at its mirrored home paw. Its free point hangs 0.85 of the
            // two upper segments below and slightly forward.
            Pose p = new Pose
            {
                hipY = a.H0.y, hipZ = a.H0.z, chestY = a.S0.y, chestZ = a.S0.z,
                neckPitch = a.NeckPitch, headPitch = a.HeadPitch,
                tailUp = 0f, gait = 1f, ride = 1f, ears = 0.1f,
            };
            for (int i = 0; i < 4; i++)
            {
                bool f = i < 2;
                // Even legs get -1 and odd legs +1 as the side sign passed to Mirror.
                int s = (i & 1) == 0 ? -1 : 1;
                ref var l = ref L(ref p, i);
                l.ground = 1f;
                l.home = Mirror(f ? a.PawF : a.PawH, s);
                l.free = new Vector3(0f, -(f ? a.Hum + a.Rad : a.Fem + a.Tib) * 0.85f, 0.05f);
            }
            return p;
        }
        /// <summary>
        /// Starts from Stand and overrides only what each action changes; any Do without a case
        /// returns the standing pose as is. deep is used only by Swim and passed on when Howl
        /// builds on Sit.
        /// </summary>
        private Pose Make(Do d, float deep)
        {
            bool bear = a.kind == Kind.Bear;
            Pose p = Stand();
            float girdle = a.Girdle;
            switch (d)
            {
                case Do.Sit:
                {
                    p.gait = 0f;
                    if (bear)
                    {
                        // The hind legs splay forward round the body cylinder
                        // rather than flaring outward, so the body drops between
                        // them instead of standing on its thighs. A cat sits up
                        // on its haunches; a bear sits heavily.
                        float beta = 58f + 5f * _habitSlump;
                        // The bear fixes the hip and raises the chest from it by the girdle at
                        // pitch beta.
                        p.hipY = 0.32f;
                        p.hipZ = -0.14f;
                        // With no slump, beta is 58°, giving chestY = 0.32 + 0.848 girdle and
                        // chestZ = -0.14 + 0.530 girdle.
                        p.chestY = p.hipY + girdle * Mathf.Sin(beta * Mathf.Deg2Rad);
                        p.chestZ = p.hipZ + girdle * Mathf.Cos(beta * Mathf.Deg2Rad);
                        p.neckPitch = 18f;
                        p.headPitch = -4f;
                        for (int i = 2; i < 4; i++)
                        {
                            ref var l = ref L(ref p, i);
                            int s = i == 2 ? -1 : 1;
                            // Hind legs drop their ground weight to 0.15 and reach forward to a
                            // free point, while front legs stay fully grounded.
                            l.ground = 0.15f;
                            l.home = new Vector3(s * HoldShake0, 0f, p.hipZ + 0.62f);
                            l.free = new Vector3(s * 0.08f, -0.42f, 0.5f);
                            l.phi = -55f; l.phiK = 1f;
                        }
                        for (int i = 0; i < 2; i++)
                        {
                            ref var l = ref L(ref p, i);
                            int s = i == 0 ? -1 : 1;
                            l.ground = 1f;
                            l.home = new Vector3(s * 0.17f, 0f, p.hipZ + 0.5f);
                            l.phi = 14f; l.phiK = 1f;
                        }
                    }
                    else
                    {
                        // The rump drops below the shoulders, the spine pitched
                        // back from the chest.
                        float beta = 44f + 4f * _habitSlump;
                        p.chestY = a.S0.y + 0.01f;
                        p.chestZ = a.S0.z - 0.02f;
                        // The cat derives the hip backwards from the chest instead. At beta 44°,
                        // the hip sits 0.695 girdle lower and 0.719 girdle behind.
                        p.hipY = p.chestY - girdle * Mathf.Sin(beta * Mathf.Deg2Rad);
                        p.hipZ = p.chestZ - girdle * Mathf.Cos(beta * Mathf.Deg2Rad);
                        p.neckPitch = a.NeckPitch + 12f;
                        p.tailUp = -18f;
                        // _tailCurlSide picks the side the tail wraps towards.
                        p.tailCurl = 40f * _tailCurlSide;
                        p.tailSide = 25f * _tailCurlSide;
                        for (int i = 2; i < 4; i++)
                        {
                            ref var l = ref L(ref p, i);
                            int s = i == 2 ? -1 : 1;
                            l.home = new Vector3(s * 0.1f, 0f, p.hipZ + 0.2f);
                            l.phi = 6f; l.phiK = 1f;
                        }
                        for (int i = 0; i < 2; i++)
                        {
                            ref var l = ref L(ref p, i);
                            int s = i == 0 ? -1 : 1;
                            l.home = new Vector3(s * 0.065f, 0f, a.PawF.z - 0.03f);
                        }
                    }
                    break;
                }
                case Do.Lie:
                case Do.Eat:
                {
                    // Lie and Eat share this posture; Eat then lowers the head and draws the front
                    // paws in.
                    p.gait = 0f;
                    p.ride = 0.6f;
                    float hipY = bear ? 0.36f : 0.21f;
                    float chestY = bear ? BladeSwing : 0.25f;
                    p.hipY = hipY; p.chestY = chestY;
                    p.hipZ = a.H0.z + 0.04f; p.chestZ = a.S0.z + 0.02f;
                    // The body rolls towards the side it lies on.
                    p.roll = (bear ? 6f : 12f) * _lieSide;
                    p.neckPitch = bear ? 4f : 22f;
                    p.headPitch = bear ? -8f : -2f;
                    p.tailUp = -20f; p.tailSide = 30f * _lieSide;
                    p.tailCurl = 30f * _lieSide;
                    for (int i = 0; i < 2; i++)
                    {
                        ref var l = ref L(ref p, i);
                        int s = i == 0 ? -1 : 1;
                        l.home = new Vector3(s * (bear ? 0.17f : 0.07f), 0f,
                            a.S0.z + (bear ? 0.62f : BearFaceHipTucked));
                        l.phi = bear ? 6f : 12f; l.phiK = 1f; l.curl = 0f;
                    }
                    for (int i = 2; i < 4; i++)
                    {
                        ref var l = ref L(ref p, i);
                        int s = i == 2 ? -1 : 1;
                        // far is true for the hind leg whose side sign equals _lieSide.
                        bool far = s == (int)_lieSide;
                        l.home = new Vector3(s * (far ? bear ? BearFaceHipTucked : 0.26f
                                                      : bear ? HoldShake0 : BearLipIn), 0f,
                            a.H0.z + (bear ? MaulShake0 : HoldShake0));
                        l.phi = bear ? 3f : 4f; l.phiK = 1f;
                    }
                    if (d == Do.Eat)
                    {
                        p.neckPitch = bear ? BearFaceHead : -8f;
                        p.headPitch = bear ? -42f : -38f;
                        // The jaw opens only on the positive half of the chew sine, ranging from
                        // 0.18 to 0.34.
                        p.jaw = 0.18f + 0.16f * Mathf.Max(0f, Mathf.Sin(_chew));
                        p.headRoll = 6f * Mathf.Sin(_chew * 0.5f);
                        for (int i = 0; i < 2; i++)
                        {
                            ref var l = ref L(ref p, i);
                            l.home.z -= 0.1f;
                            l.home.x *= 0.7f;
                        }
                    }
                    break;
                }
                case Do.Sleep:
                {
                    // One side is asked for, not inferred from the headings.
                    p.gait = 0f; p.ride = FaceSwing; p.ears = -0.2f;
                    if (bear)
                    {
                        // _sleepSide signs every sideways value, so one setting mirrors the whole
                        // curl.
                        float sign = _sleepSide;
                        p.roll = 82f * sign;
                        p.hipY = BearFaceHip;
                        p.chestY = 0.36f;
                        p.hipZ = a.H0.z; p.chestZ = a.S0.z;
                        p.neckPitch = -4f; p.headPitch = -6f;
                        p.headRoll = 70f * sign;
                        p.neckYaw = 10f * sign;
                        p.tailUp = -10f;
                        for (int i = 0; i < 4; i++)
                        {
                            ref var l = ref L(ref p, i);
                            int s = (i & 1) == 0 ? -1 : 1;
                            bool front = i < 2;
                            // far marks the legs on the side given by the sleep sign; they get the
                            // wider, higher free points.
                            bool far = s == (int)sign;
                            l.ground = 0f;
                            l.free = new Vector3(sign * (far ? 0.5f : 0.36f),
                                                 far ? -0.2f : -0.36f,
                                                 front ? far ? 0.26f : 0.36f
                                                       : far ? 0.1f : 0.26f);
                            l.curl = 30f; l.phi = 70f; l.phiK = 1f;
                        }
                    }
                    else
                    {
                        float sign = _sleepSide;
                        p.roll = 30f * sign;
                        p.bend = 70f * sign;
                        p.hipY = 0.2f; p.chestY = 0.2f;
                        p.hipZ = a.H0.z + 0.05f; p.chestZ = a.S0.z - 0.02f;
                        p.neckPitch = -2f; p.neckYaw = 85f * sign;
                        p.headPitch = -12f; p.headRoll = 20f * sign;
                        p.tailUp = -18f; p.tailSide = -70f * sign;
                        p.tailCurl = -60f * sign;
                        for (int i = 0; i < 4; i++)
                        {
                            ref var l = ref L(ref p, i);
                            bool firm = i < 2;
                            l.ground = 0f;
                            l.free = new Vector3(sign * 0.17f, -0.17f,
                                                 firm ? 0.16f : 0.14f);
                            l.curl = 40f; l.phi = firm ? 30f : 12f; l.phiK = 1f;
                        }
                    }
                    break;
                }
                case Do.Rear:
                case Do.Scratch:
                {
                    p.gait = 0f;
                    if (bear)
                    {
                        // Scratch stands steeper and adds a sway, with a hip bob at twice the sway
                        // rate; Rear holds still.
                        float beta = d == Do.Scratch ? 80f : 74f;
                        float sway = d == Do.Scratch
                            ? Mathf.Sin(_sway) : 0f;
                        p.hipY = 0.84f + (d == Do.Scratch
                            ? 0.035f * Mathf.Sin(_sway * 2f) : 0f);
                        p.hipZ = -0.2f;
                        p.chestY = p.hipY + girdle * Mathf.Sin(beta * Mathf.Deg2Rad);
                        p.chestZ = p.hipZ + girdle * Mathf.Cos(beta * Mathf.Deg2Rad);
                        p.roll = 7f * sway; p.bend = 6f * sway;
                        p.neckPitch = d == Do.Scratch ? 40f : 52f;
                        p.headPitch = d == Do.Scratch ? -2f : 8f;
                        for (int i = 2; i < 4; i++)
                        {
                            ref var l = ref L(ref p, i);
                            int s = i == 2 ? -1 : 1;
                            l.home = new Vector3(s * 0.2f, 0f, p.hipZ + 0.16f);
                            l.phi = 3f; l.phiK = 1f;
                        }
                        for (int i = 0; i < 2; i++)
                        {
                            ref var l = ref L(ref p, i);
                            int s = i == 0 ? -1 : 1;
                            l.ground = 0f;
                            // Front legs leave the ground and hang close in at chest height, with
                            // phi 120 and curl 40.
                            l.free = new Vector3(s * 0.05f, -0.42f, 0.2f);
                            l.phi = 120f; l.phiK = 1f; l.curl = 40f;
                        }
                    }
                    else
                    {
                        float beta = 62f;
                        p.hipY = 0.5f;
                        p.hipZ = -0.1f;
                        p.chestY = p.hipY + girdle * Mathf.Sin(beta * Mathf.Deg2Rad);
                        p.chestZ = p.hipZ + girdle * Mathf.Cos(beta * Mathf.Deg2Rad);
                        p.neckPitch = 20f;
                        for (int i = 2; i < 4; i++)
                        {
                            ref var l = ref L(ref p, i);
                            int s = i == 2 ? -1 : 1;
                            l.home = new Vector3(s * 0.09f, 0f, p.hipZ + 0.1f);
                        }
                        for (int i = 0; i < 2; i++)
                        {
                            ref var l = ref L(ref p, i);
                            int s = i == 0 ? -1 : 1;
                            l.ground = 0f;
                            l.free = new Vector3(s * 0.03f, -0.25f, 0.14f);
                            l.phi = 140f; l.phiK = 1f;
                        }
                    }
                    break;
                }
                case Do.Dig:
                {
                    p.gait = 0f;
                    p.chestY = a.S0.y - (bear ? 0.13f : BearLipIn);
                    p.chestZ = a.S0.z - 0.02f;
                    p.neckPitch = bear ? -30f : -26f;
                    p.headPitch = bear ? -40f : -45f;
                    p.ears = -0.1f;
                    p.tailUp = bear ? 0f : 10f;
                    for (int i = 0; i < 2; i++)
                    {
                        ref var l = ref L(ref p, i);
                        int s = i == 0 ? -1 : 1;
                        // The two front paws run half a cycle apart. The first 55% of each cycle
                        // is the stroke from BearFaceHipTucked back to -0.05; the rest returns on
                        // a sine lift of BearLipIn.
                        float ph = Frac(_dig + (i == 0 ? 0f : 0.5f));
                        bool fore = ph < 0.55f;
                        float u = fore ? ph / 0.55f : (ph - 0.55f) / 0.45f;
                        float z = fore
                            ? Mathf.Lerp(BearFaceHipTucked, -0.05f, Smooth(u))
                            : Mathf.Lerp(-0.05f, BearFaceHipTucked, Smooth(u));
                        float lift = fore ? 0f
                            : BearLipIn * Mathf.Sin(Mathf.PI * u);
                        l.ground = 0f;
                        // The point has to be reached, so it is scaled by the
                        // whole forelimb's reach.
                        float reach = a.Hum + a.Rad + a.Mc;
                        // The height drops from the shoulder to the ground using a.S0.y less 0.13
                        // plus a.GH.y, then adds the lift, pad and a small clearance.
                        l.free = new Vector3(s * 0.02f,
                            -(a.S0.y - 0.13f + a.GH.y) + lift + a.Pad + (bear ? 0.04f : 0.02f),
                            z * reach * MaulShake1);
                        l.phi = fore ? bear ? 20f : 60f : bear ? 70f : 120f;
                        l.phiK = 1f; l.curl = fore ? 20f : 30f;
                    }
                    break;
                }
                case Do.Drink:
                {
                    p.chestY = a.S0.y - (bear ? 0.16f : 0.08f);
                    p.gait = 0.25f;
                    p.neckPitch = bear ? -30f : -48f;
                    p.headPitch = bear ? -40f : -50f;
                    // Only the positive half of the lap sine opens the jaw, from 0.1 to 0.24.
                    float dipJ = Mathf.Max(0f, Mathf.Sin(_lap));
                    p.jaw = 0.1f + 0.14f * dipJ;
                    p.headRoll = 0f;
                    for (int i = 0; i < 2; i++)
                    {
                        ref var l = ref L(ref p, i);
                        l.home.z += bear ? -0.04f : 0.04f;
                        l.home.x *= bear ? 1.1f : 1.5f;
                    }
                    break;
                }
                case Do.Howl:
                {
                    // Howl builds on the full sit pose by calling Make recursively, then tips the
                    // head up and opens the jaw.
                    p = Make(Do.Sit, deep);
                    p.neckPitch = a.NeckPitch + 48f;
                    p.headPitch = 46f;
                    p.jaw = 0.32f;
                    p.ears = -0.35f;
                    break;
                }
                case Do.Swim:
                {
                    p.gait = 0f;
                    p.ride = 0f;
                    // The body hangs from the water depth, floored at 0.1, less a.Top. A bear at
                    // depth 0.5 gets neckY = 0.57 - a.Top.
                    float neckY = Mathf.Max(0.1f, deep) - a.Top + (bear ? 0.07f : 0.05f);
                    p.hipY = neckY - 0.04f; p.chestY = neckY + 0.04f;
                    p.hipZ = a.H0.z; p.chestZ = a.S0.z;
                    p.neckPitch = a.NeckPitch + (bear ? 24f : 20f);
                    p.headPitch = bear ? 2f : 4f;
                    p.tailUp = bear ? 0f : 30f;
                    for (int i = 0; i < 4; i++)
                    {
                        ref var l = ref L(ref p, i);
                        bool front = i < 2;
                        // Diagonal legs 0 and 3 share a phase and legs 1 and 2 run half a cycle
                        // behind.
                        float ph = _paddle + ((i == 0 || i == 3) ? 0f : 0.5f);
                        float th = Frac(ph) * 2 * Mathf.PI;
                        float len = front ? a.Hum + a.Rad : a.Fem + a.Tib;
                        l.ground = 0f;
                        l.free = new Vector3(0f,
                            -len * (0.78f + BearLipIn * Mathf.Cos(th)),
                            len * (front ? 0.22f : -0.05f) + len * 0.32f * Mathf.Sin(th));
                        // Front phi rises only in the part of the cycle where cos th is positive,
                        // peaking at 100.
                        l.phi = front ? 60f + 40f * Mathf.Max(0f, Mathf.Cos(th)) : 40f;
                        l.phiK = 1f; l.curl = 15f;
                    }
                    break;
                }
                case Do.Bow:
                {
                    p.gait = 0f;
                    p.chestY = bear ? BladeSwing : 0.27f;
                    p.chestZ = a.S0.z + 0.06f;
                    p.hipY = a.H0.y + 0.02f;
                    p.neckPitch = 10f; p.headPitch = 6f;
                    p.tailUp = 55f; p.ears = 0.5f;
                    for (int i = 0; i < 2; i++)
                    {
                        ref var l = ref L(ref p, i);
                        l.home.z += bear ? BladeSwing : FaceSwing;
                        l.phi = 10f; l.phiK = 1f;
                    }
                    break;
                }
            }
            return p;
        }

        // Advances the phase clocks and the timed action clocks by dt.
        public void Clocks(float dt)
        {
            bool bear = a.kind == Kind.Bear;
            // _dig and _paddle count whole cycles, while _chew, _lap and _sway count radians; the
            // phase getters divide the latter by 2π.
            _dig     += dt * (bear ? 1.25f : 2.4f) * _digRate;
            _paddle  += dt * (bear ? 0.95f : 1.4f) * _paddleRate;
            // Chewing runs 1.5 cycles per second times _chewRate.
            _chew    += dt * 2f * Mathf.PI * 1.5f * _chewRate;
            _lap     += dt * 2f * Mathf.PI * (bear ? 2.4f  : 3.4f ) * _lapRate;
            _sway    += dt * 2f * Mathf.PI * MaulShake1 * _swayRate;
            float T = Tk;
            // A negative clock is idle. Specs is read at i / 2, so each spec drives two clocks.
            for (int i = 0; i < _mt.Length; i++)
            {
                if (_mt[i] < 0f) continue;
                float prev = _mt[i];
                _mt[i] += dt;
                var sp = Specs[i / 2];
                // A cut clock (_mcut ≥ 0) runs 0.14 Tk past its cut time, then both it and the cut
                // reset to -1.
                if (_mcut[i] >= 0f)
                {
                    if (_mt[i] - _mcut[i] >= 0.14f * T)
                    {
                        _mt[i] = -1f;
                        _mcut[i] = -1f;
                    }
                    continue;
                }
                // An unheld move stops once it passes its end; a held move keeps running.
                if (!sp.held && _mt[i] > sp.end * T) { _mt[i] = -1f; continue; }
                // The contact fires once, on the step that crosses its time.
                float thr = sp.contacts[0] * T;
                // Contact receives the move index i / 2.
                if (prev < thr && _mt[i] >= thr) Contact((Move)(i / 2));
            }
        }

        // The phase clocks for the continuous actions, in [0,1).
        public float PaddlePhase { get { return Frac(_paddle); } }
        public float DigPhase    { get { return Frac(_dig); } }
        /// <summary>
        /// _chew and _lap are stored in radians, so they are divided by 2π before taking the phase.
        /// </summary>
        public float ChewPhase   { get { return Frac(_chew / (2f * Mathf.PI)); } }
        public float LapPhase    { get { return Frac(_lap / (2f * Mathf.PI)); } }
    }
}
