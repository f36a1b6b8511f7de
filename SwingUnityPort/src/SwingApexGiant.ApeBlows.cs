/*
 * Poses and drives a large primate's punches. Wind-up and strike poses are filled into a BlowPose,
 * mirrored by sx and scaled by ApeS, and ApeCommit bisects how far a strike must commit to reach a
 * target. Each frame, ApeBlowFrame clears the spring targets and the root and pin requests,
 * ApeBlowTo and ApeBlowPlant set them again, and ApeBlowApply springs _abX toward _abTo, limits
 * overstretch, steps the arm paths and writes the pose. A request that is not renewed between the
 * clear and the apply lapses. ApeSwing lays out a swing's timing, contact window and arm knots,
 * and ApeBlow plays the impact.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        /// <summary>
        /// Fills b with the wind-up pose for moves 0–6. sx flips the sideways terms (x shift, yaw,
        /// twist, bend), so one table serves both fists. Only the shift is multiplied by ApeS;
        /// angles stay the same at any size. A move outside 0–6 leaves the cleared pose.
        /// </summary>
        void ApeWindPose(int move, float sx, SwingPrimate.BlowPose b)
        {
            float s = ApeS;
            // Clearing first means fields a case does not set, such as roll and sway, hold
            // whatever ApePoseClear leaves rather than values from an earlier pose.
            ApePoseClear(b);
            switch (move)
            {
                case 0:
                    b.shift = new Vector3(0.022f * sx, -0.012f, -0.035f) * s;
                    b.yaw = 9f * sx;
                    b.pitch = -5f;
                    b.twist = 18f * sx;
                    b.bend = -3f * sx;
                    b.curl = -5f;
                    b.arch = -0.04f;
                    break;
                case 1:
                    b.shift = new Vector3(0.03f * sx, -0.01f, -0.02f) * s;
                    b.yaw = 14f * sx;
                    b.pitch = -3f;
                    b.twist = 14f * sx;
                    b.bend = 5f * sx;
                    b.curl = -3f;
                    b.arch = -0.02f;
                    break;
                case 2:
                    b.shift = new Vector3(0f, 0.008f, -0.05f) * s;
                    b.pitch = -36f;
                    b.curl = -9f;
                    b.arch = -0.07f;
                    break;
                case 3:
                    b.shift = new Vector3(0f, 0.012f, -0.06f) * s;
                    b.pitch = -42f;
                    b.curl = -11f;
                    b.arch = -0.08f;
                    break;
                case 4:
                    b.shift = new Vector3(0.008f * sx, -0.004f, -0.012f) * s;
                    b.yaw = 3f * sx;
                    b.pitch = -2f;
                    b.twist = 6f * sx;
                    break;
                case 5:
                    b.shift = new Vector3(0.02f * sx, -0.01f, -0.035f) * s;
                    b.yaw = 13f * sx;
                    b.pitch = -7f;
                    b.twist = 20f * sx;
                    b.curl = -6f;
                    b.arch = -0.05f;
                    break;
                case 6:
                    b.shift = new Vector3(0f, -0.035f, -0.05f) * s;
                    b.pitch = -4f;
                    b.curl = 6f;
                    break;
            }
        }

        /// <summary>
        /// Strike pose for moves 0–6, blended by commitment c and by d. At c = 0 each term is its
        /// base value, and at c = 1 it is the full value. In moves 0, 1 and 4, d only scales the
        /// c*d terms (drop, pitch, roll, curl). Example, move 0 with c = 1 and d = 0.5: pitch = 3 +
        /// 21*0.5 = 13.5 and shift.y = -(0.012 + 0.025)*s = -0.037*s. Moves 2 and 3 use c only, and
        /// moves 5 and 6 ignore both.
        /// </summary>
        void ApeStrikePose(int move, float sx, float c, float d, SwingPrimate.BlowPose b)
        {
            float s = ApeS;
            ApePoseClear(b);
            // Clamping keeps ApeCommit's probes and outside callers from pushing the pose past
            // full commitment.
            c = Mathf.Clamp01(c);
            d = Mathf.Clamp01(d);
            switch (move)
            {
                case 0:
                    b.shift = new Vector3(-0.028f * sx * c, -(0.012f + 0.05f * c * d), 0.02f + 0.07f * c) * s;
                    b.yaw = -(3f + 7f * c) * sx;
                    b.pitch = 3f + 21f * c * d;
                    b.roll = 4f * c * d * sx;
                    b.twist = -(12f + 20f * c) * sx;
                    b.bend = 3f * c * sx;
                    b.curl = 3f + 7f * c * d;
                    b.arch = 0.05f * c;
                    b.sway = 0.03f * c * sx;
                    break;
                case 1:
                    b.shift = new Vector3(-0.035f * sx * c, -(0.012f + 0.045f * c * d), 0.015f + 0.05f * c) * s;
                    b.yaw = -(8f + 12f * c) * sx;
                    b.pitch = 3f + 17f * c * d;
                    b.roll = 3f * c * d * sx;
                    b.twist = -(12f + 18f * c) * sx;
                    b.bend = -5f * c * sx;
                    b.curl = 2f + 5f * c * d;
                    b.arch = 0.03f * c;
                    b.sway = -0.04f * c * sx;
                    break;
                case 2:
                    b.shift = new Vector3(0f, -(0.02f + 0.06f * c), 0.02f + 0.04f * c) * s;
                    b.pitch = 8f + 16f * c;
                    b.curl = 8f + 10f * c;
                    b.arch = 0.09f;
                    break;
                case 3:
                    b.shift = new Vector3(0f, -(0.03f + 0.07f * c), 0.02f + 0.05f * c) * s;
                    b.pitch = 10f + 18f * c;
                    b.curl = 10f + 10f * c;
                    b.arch = 0.1f;
                    break;
                case 4:
                    b.shift = new Vector3(-0.02f * sx * c, -(0.01f + 0.05f * c * d), 0.02f + 0.06f * c) * s;
                    b.yaw = -(2f + 6f * c) * sx;
                    b.pitch = 4f + 20f * c * d;
                    b.roll = 4f * c * d * sx;
                    b.twist = -(8f + 16f * c) * sx;
                    b.curl = 2f + 6f * c * d;
                    break;
                case 5:
                    b.shift = new Vector3(-0.03f * sx, -0.02f, 0.07f) * s;
                    b.yaw = -12f * sx;
                    b.pitch = 12f;
                    b.twist = -26f * sx;
                    b.curl = 8f;
                    b.arch = 0.06f;
                    break;
                case 6:
                    b.shift = new Vector3(0f, -0.022f, 0.03f) * s;
                    b.pitch = 10f;
                    break;
            }
        }

        /// <summary>
        /// Copies a pose into the spring targets. hips covers shift and yaw (slots 0–3), and chest
        /// covers pitch through sway. A group that is not asked for keeps its current target, which
        /// ApeBlowFrame zeroes each frame, so one frame can mix hips from one pose with chest from
        /// another.
        /// </summary>
        void ApeBlowTo(SwingPrimate.BlowPose b, bool hips, bool chest)
        {
            if (hips)
            {
                _abTo[0] = b.shift.x;
                _abTo[1] = b.shift.y;
                _abTo[2] = b.shift.z;
                _abTo[3] = b.yaw;
            }
            if (chest)
            {
                _abTo[4] = b.pitch;
                _abTo[5] = b.roll;
                _abTo[6] = b.twist;
                _abTo[7] = b.bend;
                _abTo[8] = b.curl;
                _abTo[9] = b.arch;
                _abTo[BSway] = b.sway;
            }
        }

        /// <summary>
        /// Returns the smallest commitment in [cMin, 1] at which the shoulder-to-target gap fits in
        /// reach, treating the gap as falling while c rises. If even c = 1 is too far, it returns 1
        /// and puts the excess in shortBy. If cMin already reaches, it returns cMin.
        /// </summary>
        float ApeCommit(int move, int side, float sx, Vector3 at, float reach, float d, float cMin, out float shortBy)
        {
            shortBy = 0f;
            float over = ApeGap(move, side, sx, 1f, d, at) - reach;
            if (over > 0f)
            {
                shortBy = over;
                return 1f;
            }
            if (ApeGap(move, side, sx, cMin, d, at) - reach <= 0f)
                return cMin;
            // Seven halvings shrink the interval to (1 - cMin)/128, e.g. 0.8/128 = 0.00625 for
            // cMin = 0.2. Returning hi keeps the answer on the side that reaches.
            float lo = cMin, hi = 1f;
            for (int k = 0; k < 7; k++)
            {
                float mid = 0.5f * (lo + hi);
                if (ApeGap(move, side, sx, mid, d, at) - reach <= 0f) hi = mid;
                else lo = mid;
            }
            return hi;
        }

        /// <summary>
        /// Rebuilds the strike pose into the shared scratch _abPose, so every call overwrites it.
        /// side &lt; 0 measures from the midpoint of both shoulders, as for a two-handed move.
        /// </summary>
        float ApeGap(int move, int side, float sx, float c, float d, Vector3 at)
        {
            SwingPrimate p = Ape.Primate;
            ApeStrikePose(move, sx, c, d, _abPose);
            Vector3 shoulder = side < 0
                ? 0.5f * (p.BlowShoulder(0, _abPose) + p.BlowShoulder(1, _abPose))
                : p.BlowShoulder(side, _abPose);
            return (at - shoulder).magnitude;
        }

        /// <summary>
        /// Raises the wrist so the palm stays above the ground under it. The ground probe starts 2
        /// above the wrist.
        /// </summary>
        Vector3 ApeFloor(Vector3 wrist, Vector3 along)
        {
            float ground = SwingCityBoxes.GroundHeightAt(wrist.x * U, wrist.z * U, (wrist.y + 2f) * U) / U;
            // A near-zero direction falls back to straight down rather than normalizing noise.
            along = along.sqrMagnitude > 1e-06f ? along.normalized : Vector3.down;
            // Clearance is half the palm length times how far along points downward, plus a
            // 0.032*ApeS margin. Along pointing straight down adds the whole half palm, and a
            // level along adds only the margin.
            float lowest = ground + 0.5f * Ape.Primate.PalmLen * Mathf.Max(0f, -along.y) + 0.032f * ApeS;
            if (wrist.y < lowest) wrist.y = lowest;
            return wrist;
        }

        /// <summary>
        /// Finds a point beside the car's footprint, working in the car's local frame. A point
        /// outside the rectangle is clamped onto its edge. A point inside is pushed out through the
        /// nearer side. Height is set to half the car's height plus 0.2. A missing car or root
        /// returns fallback.
        /// </summary>
        Vector3 ApeCarFlank(SwingTraffic.Car car, Vector3 from, Vector3 fallback)
        {
            if (car == null || car.root == null)
                return fallback;
            Transform root = car.root;
            Quaternion rot = root.rotation;
            float halfW = 0.5f * car.kind.w / U;
            float halfL = 0.5f * car.kind.l / U;
            Vector3 local = Quaternion.Inverse(rot) * (from - root.position);
            local.y = 0f;
            if (Mathf.Abs(local.x) < halfW && Mathf.Abs(local.z) < halfL)
            {
                // Compares the slack to each edge. Example: halfW = 1, halfL = 2, local (0.5, 0,
                // 1.8) gives x slack 0.5 and z slack 0.2, so z snaps to 2.
                if (halfW - Mathf.Abs(local.x) < halfL - Mathf.Abs(local.z))
                    local.x = local.x < 0f ? -halfW : halfW;
                else
                    local.z = local.z < 0f ? -halfL : halfL;
            }
            else
            {
                local.x = Mathf.Clamp(local.x, -halfW, halfW);
                local.z = Mathf.Clamp(local.z, -halfL, halfL);
            }
            Vector3 flank = root.position + rot * local;
            flank.y = root.position.y + 0.5f * car.kind.h / U + 0.2f;
            return flank;
        }

        /// <summary>
        /// Casts from from toward to on EnvMask, ignoring triggers. Only wall-like hits (|normal.y|
        /// &lt; 0.5) stop the mark, which is then placed 0.4 back along the ray. Floors and
        /// ceilings are ignored, and spans of 0.5 or less skip the cast.
        /// </summary>
        Vector3 ApeMarkClear(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float dist = delta.magnitude;
            RaycastHit hit;
            if (dist > 0.5f && Physics.Raycast(from, delta / dist, out hit, dist, EnvMask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.normal.y) < 0.5f)
                return hit.point - delta / dist * 0.4f;
            return to;
        }

        /// <summary>
        /// Pulls the wrist back along the same line to at most k times ArmBones from the shoulder.
        /// With ArmBones = 1 and the wrist 1.2 away, it ends 0.985 out. A length within the limit
        /// returns early, which also avoids dividing by a zero length.
        /// </summary>
        Vector3 ApeWithin(Vector3 sh, Vector3 wrist, float k = 0.985f)
        {
            Vector3 arm = wrist - sh;
            float len = arm.magnitude;
            float max = k * Ape.Primate.ArmBones;
            if (len <= max) return wrist;
            return sh + arm / len * max;
        }

        /// <summary>
        /// The stored planted wrist is used only while rooted, not broken, and recorded for this
        /// hand. Otherwise home is HandHome raised by WristStand.
        /// </summary>
        Vector3 ApeHomeOf(int i)
        {
            SwingPrimate p = Ape.Primate;
            if (!_abRoot || _abBroke || !_apeHomeOk[i])
                return p.HandHome(i) + Vector3.up * p.WristStand;
            return _apeHomeW[i];
        }

        /// <summary>
        /// Origin for arm paths. A drawn arm measures from the live shoulder. Otherwise it measures
        /// from the shoulder in the blow pose plus a bias. ApeArmStart sets that bias to the gap
        /// between the two shoulders, so the origin starts on the live shoulder and then eases onto
        /// the blow shoulder as biasLeft counts down 0.2 s.
        /// </summary>
        Vector3 ApeArmBase(int i)
        {
            SwingPrimate p = Ape.Primate;
            var arm = _apeArm[i];
            if (arm.drawn)
                return p.ShoulderPos(i);
            return p.BlowShoulder(i, p.blow) + arm.bias * Smooth(Mathf.Clamp01(arm.biasLeft / 0.2f));
        }

        Vector3 ApeRel(int i, Vector3 world)
        {
            return world - ApeArmBase(i);
        }

        /// <summary>
        /// Starts a new arm path. An idle arm first decides whether it is drawn (airborne, or
        /// moving over 1.4 flat) and whether it is lifted from a planted paw, then starts from the
        /// wrist's offset to the shoulder at rest. A running arm restarts from its current offset
        /// and velocity, so the new path continues without a snap.
        /// </summary>
        ApeArmPath ApeArmStart(int i)
        {
            SwingPrimate p = Ape.Primate;
            var arm = _apeArm[i];
            if (!arm.on)
            {
                bool planted = _motor.Grounded && !_motor.Climbing && !_apeHanging;
                arm.drawn = !planted || (_rb != null && FlatV(_rb.linearVelocity).magnitude > 1.4f);
                arm.lifted = planted && p.PawDown(i);
                // Home is recorded only from a paw resting on the ground while planted and still.
                if (p.PawDown(i) && planted && !arm.drawn)
                {
                    _apeHomeW[i] = p.WristPos(i);
                    _apeHomeOk[i] = true;
                }
                else if (!_abRoot || arm.drawn)
                {
                    // When still rooted and not drawn, an earlier home is kept.
                    _apeHomeOk[i] = false;
                }
                arm.bias = arm.drawn ? Vector3.zero : p.ShoulderPos(i) - p.BlowShoulder(i, p.blow);
                arm.biasLeft = 0.2f;
                arm.Start(p.WristPos(i) - p.ShoulderPos(i), Vector3.zero);
            }
            else
            {
                // Capping the inherited speed at 12*ApeT stops a fast arm from overshooting into
                // the new path.
                arm.Start(arm.at, Vector3.ClampMagnitude(arm.vel, 12f * ApeT));
                arm.lifted = false;
            }
            arm.open = 0f;
            return arm;
        }

        /// <summary>
        /// Plans a return home over `over` seconds: a knot 0.07*s above home at 0.6*over, moving
        /// down, then home itself. The downward speed is 0.056*s/(0.4*over), so over = 0.5 gives
        /// 0.28*s. The 0.05 floor caps it for very short returns. setDown lets ApeBlowApply track
        /// the moving home and blend the set weight.
        /// </summary>
        void ApeArmHome(int i, float over)
        {
            float s = ApeS;
            var arm = ApeArmStart(i);
            Vector3 home = ApeRel(i, ApeHomeOf(i));
            Vector3 down = Vector3.down * (0.056f * s / Mathf.Max(0.05f, 0.4f * over));
            arm.Knot(0.6f * over, home + Vector3.up * (0.07f * s), down, down);
            arm.Knot(over, home);
            arm.setDown = true;
        }

        /// <summary>
        /// Roots the body for a blow while grounded. Until rooted, it brakes flat speed by 11.772
        /// per second and returns. Example: speed 3 and dt 0.02 give 2.765. At 1.4 or below, it
        /// roots at the current position. Drifting past the limit afterwards marks the root broken.
        /// The requests last only until the next ApeBlowFrame.
        /// </summary>
        void ApeBlowPlant(float dt, int pins, Vector3 glide)
        {
            if (_rb == null || !_motor.Grounded || _motor.Climbing || _apeHanging)
                return;
            Vector3 flat = FlatV(_rb.linearVelocity);
            float speed = flat.magnitude;
            if (!_abRoot)
            {
                if (speed > 1.4f)
                {
                    float slowed = Mathf.Max(0f, speed - 11.772001f * dt);
                    Vector3 v = flat * (slowed / speed);
                    // Vertical velocity is kept, so braking never fights gravity or a landing.
                    v.y = _rb.linearVelocity.y;
                    _rb.linearVelocity = v;
                    return;
                }
                _abRoot = true;
                _abRootAt = _rig.transform.position;
                _abBroke = false;
            }
            if (FlatV(_rig.transform.position - _abRootAt).magnitude > 0.15f * ApeS * Mathf.Max(1f, ApeGlideK) + 1.5f)
                _abBroke = true;
            _abRootWant = true;
            _abGlide = glide;
            _abPinWant = pins;
        }

        /// <summary>
        /// Remaining glide budget: 0.15*ApeS times ApeGlideK clamped to 0–2, less the flat drift
        /// from the root. It stays full while unrooted or broken.
        /// </summary>
        float ApeGlideLeft()
        {
            float full = 0.15f * ApeS * Mathf.Clamp(ApeGlideK, 0f, 2f);
            if (!_abRoot || _abBroke)
                return full;
            return Mathf.Max(0f, full - FlatV(_rig.transform.position - _abRootAt).magnitude);
        }

        /// <summary>
        /// Picks a target within cone and range. Without one, it unlatches and fails. If the target
        /// lies more than ApeAimPlant degrees from the current facing about the up axis, the turn
        /// is held for the wind-up time, which ApeTurning reports.
        /// </summary>
        bool ApeBlowAim(float cone, float range, float wind)
        {
            Vector3 own = OwnWay();
            Vector3 way;
            if (!AimAtBest(cone, range, out way, 0f))
            {
                StrikeLatch(false);
                return false;
            }
            if (wind > 0f && Mathf.Abs(Vector3.SignedAngle(own, way, Vector3.up)) > ApeAimPlant)
                _aimUntil = Time.time + wind;
            StrikeLatch(true);
            return true;
        }

        bool ApeTurning
        {
            get { return _aimKind != default(Mark) && Time.time < _aimUntil; }
        }

        /// <summary>
        /// A change of body object resets all blow state, including springs, pins, drops and both
        /// arms. After that, every frame zeroes the targets and requests so callers must reassert
        /// them. The spring rate is 3.2/(0.4*ApeT), e.g. 8 for ApeT = 1.
        /// </summary>
        void ApeBlowFrame()
        {
            if (!object.ReferenceEquals(_abBody, _body))
            {
                _abBody = _body;
                _abRoot = false;
                _abBroke = false;
                _abPinLast = 0;
                _abPinUntil = -9f;
                _abDrop = 0;
                for (int k = 0; k < BN; k++)
                    _abX[k] = _abV[k] = 0f;
                for (int i = 0; i < 2; i++)
                {
                    _apeArm[i].on = false;
                    _apeHomeOk[i] = false;
                }
            }
            for (int k = 0; k < BN; k++)
                _abTo[k] = 0f;
            _abW = 3.2f / (0.4f * ApeT);
            _abZeta = 0.85f;
            _abPinWant = 0;
            _abRootWant = false;
            _abGlide = Vector3.zero;
        }

        /// <summary>
        /// Springs each channel toward its target and copies the result into the primate's blow
        /// pose. It then limits overstretch, runs the arm paths, resolves pins and applies glide.
        /// It returns early without a primate or rigidbody.
        /// </summary>
        void ApeBlowApply(float dt)
        {
            var ape = Ape;
            SwingPrimate p = ape != null ? ape.Primate : null;
            if (p == null || _rb == null)
                return;
            float now = Time.time;
            float s = ApeS;
            bool planted = _motor.Grounded && !_motor.Climbing && !_apeHanging && !Wet;
            // The clamp keeps the spring rate in 1.5–60, so extreme ApeT values cannot stall or
            // explode it.
            float w = Mathf.Clamp(_abW, 1.5f, 60f);
            for (int k = 0; k < BN; k++)
                SwingSpine.Spring(ref _abX[k], ref _abV[k], _abTo[k], w, _abZeta, dt);

            var pose = p.blow;
            pose.shift = new Vector3(_abX[0], _abX[1], _abX[2]);
            pose.yaw = _abX[3];
            pose.pitch = _abX[4];
            pose.roll = _abX[5];
            pose.twist = _abX[6];
            pose.bend = _abX[7];
            pose.curl = _abX[8];
            pose.arch = _abX[9];
            pose.sway = _abX[BSway];

            // _abDrop holds one bit per chain (0–3), and each bit expires at its own deadline.
            for (int k = 0; k < 4; k++)
            {
                if (now >= _abDropUntil[k])
                    _abDrop &= ~(1 << k);
            }

            // When planted and a chain stretches past 0.985, shift and the angles are scaled down
            // together. arch and sway are never scaled.
            if (planted && p.BlowStretch(pose, out _) > 0.985f)
            {
                Vector3 shift = pose.shift;
                float yaw = pose.yaw, pitch = pose.pitch, roll = pose.roll;
                float twist = pose.twist, bend = pose.bend, curl = pose.curl;
                pose.shift = Vector3.zero;
                pose.yaw = pose.pitch = pose.roll = pose.twist = pose.bend = pose.curl = 0f;
                float lo = 0f, hi = 1f;
                int chain;
                // If even the neutral pose overstretches, that chain drops out of pinning for 0.12
                // s and the full pose is kept (lo = 1).
                if (p.BlowStretch(pose, out chain) > 0.985f && chain >= 0)
                {
                    _abDrop |= 1 << chain;
                    _abDropUntil[chain] = now + 0.12f;
                    lo = hi = 1f;
                }
                else
                {
                    // Six halvings find, to 1/64, the largest scale that stays within the limit.
                    // lo is the value used, since it is the side that passed.
                    for (int k = 0; k < 6; k++)
                    {
                        float mid = 0.5f * (lo + hi);
                        pose.shift = shift * mid;
                        pose.yaw = yaw * mid;
                        pose.pitch = pitch * mid;
                        pose.roll = roll * mid;
                        pose.twist = twist * mid;
                        pose.bend = bend * mid;
                        pose.curl = curl * mid;
                        if (p.BlowStretch(pose, out _) > 0.985f) hi = mid;
                        else lo = mid;
                    }
                }
                pose.shift = shift * lo;
                pose.yaw = yaw * lo;
                pose.pitch = pitch * lo;
                pose.roll = roll * lo;
                pose.twist = twist * lo;
                pose.bend = bend * lo;
                pose.curl = curl * lo;
            }

            int held = 0;
            for (int i = 0; i < 2; i++)
            {
                var arm = _apeArm[i];
                // An arm yields when the hand's other state is active or the primate is beating.
                if (arm.on && (_apeH[i].state != 0 || ape.Beating))
                    arm.on = false;
                // A landing arm that is not holding is cancelled once the body leaves the ground.
                if (arm.on && !planted && !arm.hold && !_apeHanging && arm.setDown)
                    arm.on = false;
                if (!arm.on)
                {
                    pose.exact[i] = false;
                    pose.set[i] = 0f;
                    continue;
                }
                arm.biasLeft = Mathf.Max(0f, arm.biasLeft - dt);
                Vector3 root = ApeArmBase(i);
                // The final knot follows home as the body moves. Before the end, the knot before
                // it is kept 0.07*s above home so the hand comes down onto it.
                if (arm.setDown && arm.n >= 3)
                {
                    Vector3 home = ApeHomeOf(i) - root;
                    arm.Move(arm.n - 1, home);
                    if (arm.time < arm.End)
                        arm.p[arm.n - 2] = home + Vector3.up * (0.07f * s);
                }
                arm.Step(dt);
                // A finished landing keeps the pins held for 0.3 s so the planted hand does not
                // slip.
                if (arm.Done && !arm.hold)
                {
                    arm.on = false;
                    pose.exact[i] = false;
                    pose.set[i] = 0f;
                    if (arm.setDown)
                        _abPinUntil = now + 0.3f;
                    continue;
                }
                if (arm.setDown && arm.n >= 3)
                {
                    // set ramps from 0 to 1 over the last 70% of the landing segment, which runs
                    // from the third-last knot to the end. Example: a landing of 0.4 ramps over
                    // 0.28 s, so 0.14 s before the end the raw value is 0.5 before smoothing.
                    float landing = arm.End - arm.t[arm.n - 3];
                    arm.set = Smooth(Mathf.Clamp01(1f - (arm.End - arm.time) / Mathf.Max(0.05f, 0.7f * landing)));
                }
                else
                {
                    arm.set = 0f;
                }
                // A hand lifted off the ground starts fully set and fades over 60% of the time to
                // the first knot.
                if (arm.lifted && arm.n >= 2)
                    arm.set = Mathf.Max(arm.set, 1f - Smooth(arm.time / Mathf.Max(0.04f, 0.6f * arm.t[1])));
                _apF[i] = root + arm.at;
                _apO[i] = arm.open;
                pose.exact[i] = planted;
                pose.set[i] = arm.set;
                held |= 1 << i;
            }

            // A pin request is held for 0.25 s after it stops. Hands driven by an arm path and
            // dropped chains are removed, and nothing is pinned when airborne or broken.
            int pins = _abPinWant;
            if (_abPinWant != 0)
            {
                _abPinLast = _abPinWant;
                _abPinUntil = now + 0.25f;
            }
            else if (now < _abPinUntil)
            {
                pins = _abPinLast;
            }
            pins &= ~held & ~_abDrop;
            if (!planted || _abBroke)
                pins = 0;
            pose.pin = pins;

            // Rooting replaces horizontal velocity with the glide and keeps vertical velocity.
            if (_abRootWant && planted && !_abBroke)
            {
                Vector3 v = _rb.linearVelocity;
                v.x = _abGlide.x;
                v.z = _abGlide.z;
                _rb.linearVelocity = v;
            }
            // Without a fresh ApeBlowPlant this frame, rooting is released and the next plant
            // brakes and roots again.
            if (!_abRootWant)
            {
                _abRoot = false;
                _abBroke = false;
            }
        }

        /// <summary>
        /// Cancels the queued follow-up swing and ends active arms. The right hand is skipped while
        /// holding something. Airborne arms stop at once. Planted arms that have not yet started
        /// landing are sent home over the scaled recovery time.
        /// </summary>
        void ApeBlowCut()
        {
            _apeQueue2 = false;
            var ape = Ape;
            if (ape == null || ape.Primate == null || _motor == null)
                return;
            bool planted = _motor.Grounded && !_motor.Climbing && !_apeHanging;
            for (int i = 0; i < 2; i++)
            {
                var arm = _apeArm[i];
                if (!arm.on)
                    continue;
                if (arm.hold && i == 1 && Held)
                    continue;
                if (!planted)
                    arm.on = false;
                else if (!arm.setDown || arm.n < 3 || arm.time < arm.t[arm.n - 3])
                    ApeArmHome(i, 0.34f * ApeT * ApeRecoverK);
            }
        }

        /// <summary>
        /// Starts a swing. kind 1 uses hand 0 and any other kind hand 1. While hanging, the free
        /// hand strikes, and the two-handed move 2 becomes the single move for that hand (free 0
        /// gives move 1, free 1 gives move 0).
        /// </summary>
        void ApeSwing(int kind)
        {
            var b = Ape;
            _apeKind = kind;
            _apeT = 0f;
            _apeQueued = false;
            _apeLanded = false;
            _apeLunged = false;
            _apeKindSide = (kind == 1) ? 0 : 1;
            if (_apeHanging)
            {
                int free = ApeFreeHand();
                if (free >= 0)
                {
                    _apeKindSide = free;
                    if (_apeKind == 2)
                        _apeKind = free != 0 ? 0 : 1;
                }
            }
            _apeFrom0 = b.Hand(0);
            _apeFrom1 = b.Hand(1);
            _xReady = Time.time;
            _body.Act(0);

            int move = _apeKind;
            float t = ApeT;
            // Phase lengths come from the per-move tables times ApeT, with wind and recovery
            // multipliers clamped to 0.3–3. hit, the end of wind plus strike, is the impact time.
            _apeTw = FistWind[move] * t * Mathf.Clamp(ApeWindK, 0.3f, 3f);
            _apeTs = FistStrike[move] * t;
            _apeTf = FistFollow[move] * t;
            _apeTr = FistRecover[move] * t * Mathf.Clamp(ApeRecoverK, 0.3f, 3f);
            float hit = _apeTw + _apeTs;

            // The two-handed move aims wider (60° against 50°) and shorter (0.72 against 0.8 times
            // ApeS). No aiming happens while hanging.
            _apeAimed = !_apeHanging && ApeBlowAim(move == 2 ? 60f : 50f, (move == 2 ? 0.72f : 0.8f) * ApeS, _apeTw);
            if (_apeHanging)
                StrikeLatch(false);
            _apeHitHas = false;
            _apeCSet = false;
            _apeShort = 0f;
            _apeGlideD = 0f;

            // Each swing gets a number. The contact window's alive test is wrapped so a newer
            // swing kills the old window. The previous test is captured first so the wrapper does
            // not call itself.
            int swing = ++_apeSwingN;
            bool both = move == 2;
            var strikes = both ? SwingContact.Strikes.Hammer
                : _apeKindSide == 0 ? SwingContact.Strikes.LeftFist : SwingContact.Strikes.RightFist;
            var window = Contact(hit, 0f, 0.8f * _apeTf, strikes,
                both ? 380f : 320f, both ? 70f : 45f, both ? 300f : 220f, true,
                both ? "his hammer" : "his fist", null, true);
            if (window != null)
            {
                var was = window.alive;
                window.alive = () => was() && swing == _apeSwingN;
            }
            _apeFistW = window;

            float end = hit + _apeTf + _apeTr;
            // Only the striking hand, or both for the hammer, gets knots at the phase boundaries:
            // an early wind knot when not hanging, end of wind, impact, and end of follow-through.
            // Then either the end while hanging, or a recovery midpoint and the end with setDown
            // so the hand lands at home.
            for (int i = 0; i < 2; i++)
            {
                if (!both && i != _apeKindSide)
                    continue;
                var arm = ApeArmStart(i);
                if (!_apeHanging)
                    arm.Knot((both ? 0.4f : 0.3f) * _apeTw, arm.at);
                arm.Knot(_apeTw, arm.at);
                arm.Knot(hit, arm.at);
                arm.Knot(hit + _apeTf, arm.at);
                if (_apeHanging)
                {
                    arm.Knot(end, arm.at);
                }
                else
                {
                    arm.Knot(hit + _apeTf + 0.6f * _apeTr, arm.at);
                    arm.Knot(end, arm.at);
                    arm.setDown = true;
                }
            }
            ApeFistPlan();
        }

        /// <summary>
        /// Plays the impact at the striking hand, or at the midpoint of both hands for the hammer.
        /// The hammer squashes the primate and stops there. A single fist within 0.12*ApeS of the
        /// rig's height, when not hanging, also raises dust, breaks what is in front and shakes the
        /// view.
        /// </summary>
        void ApeBlow(int kind)
        {
            if (_body == null)
                return;
            _apeLanded = true;
            SwingPrimate p = Ape.Primate;
            Vector3 forward = _body.Forward;
            Vector3 at = kind == 2 ? 0.5f * (p.HandPos(0) + p.HandPos(1)) : p.HandPos(_apeKindSide);
            ApePunch(kind, at, forward);
            if (kind == 2)
            {
                Ape.Squash(0.3f);
                return;
            }
            if (!_apeHanging && at.y - _rig.transform.position.y < 0.12f * ApeS)
            {
                SwingElephantFx.Dust(at, Vector3.up, 220f, 0.1f, false);
                SwingBreakable.BreakInFront(at + Vector3.up, YawOf(forward), 0.3f * ApeS, 2f);
                Shake(0.45f);
            }
        }
    }
}
