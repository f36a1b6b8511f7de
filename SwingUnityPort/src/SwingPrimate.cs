/*
 * Holds the primate's public control calls, its pose queries and the per-frame Step. Step updates
 * the clock and fear, runs the update for the current act, then ClimbWave and Solve, so a mode
 * change made by GoTo, Drive, RideOn, LeapAt, Sit or Lie takes effect on the next Step. GoTo
 * stores a goal and fills _route with edges from gym.Route. NextLeg walks or travels to each
 * edge's start and DoEdge starts its move, while LegDone advances _routeAt, where -1 means no
 * active route. Drive switches to external placement that skips routing until Undrive, and
 * HaulPose, ClimbHip, ClimbShoulder and NominalShoulder derive body placements from size-scaled
 * proportions.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPrimate
    {
        /// <summary>
        /// The goal is stored before anything else. A call that arrives mid-climb, shift, leap or
        /// bar leap only sets _pend, and LegDone later replays GoTo with the stored goal. If
        /// routing fails, the call gives up unless s is the current surface; then the empty route
        /// makes NextLeg hit its end at once and head straight for _goal.
        /// </summary>
        public void GoTo(int s, Vector3 at, float pace, bool leaps, float endYaw = float.NaN)
        {
            if (Out)
                return;
            _goal = at;
            _goalSurf = s;
            _goalPace = pace;
            _goalLeaps = leaps;
            _goalYaw = endYaw;
            // A new goal drops any sit or lie that Sit or Lie queued while the body was moving.
            _pendSit = null;
            if (act == Act.Climb || act == Act.Shift || act == Act.Leap || act == Act.BarLeap)
            {
                _pend = true;
                return;
            }
            _pend = false;
            // A riding body is first put down so that routing starts from the surface GetOff
            // resolves.
            if (act == Act.Ride)
                GetOff();
            if (gym == null || !gym.Route(surf, s, _P, leaps, _route))
            {
                _route.Clear();
                if (s != surf)
                    return;
            }
            // Posture wants are reset so the body stands up before walking the first leg.
            _routeAt = 0;
            busy = Busy.None;
            _sitWant = 0f;
            _lieWant = 0f;
            NextLeg();
        }

        //==========================================================
        //  Mixed control
        //==========================================================
        public bool Driven {
            get { return _driven; }
        }

        /// <summary>Pelvis, spine and shoulders while hauling the body up over a wall lip.</summary>
        public void HaulPose(Vector3 at, Vector3 wallAt, Vector3 n, float lipY, float dt, bool fresh, out Vector3 pelvis, out Vector3 spine, out float fold, out Vector3 shL, out Vector3 shR)
        {
            // _haulPhi is the spine's pitch from vertical toward the wall, carried across calls
            // and smoothed; fresh restarts it. The normal is flattened to horizontal, and a
            // zero-length normal falls back to world forward.
            float sz = size;
            n.y = 0f;
            n = n.sqrMagnitude > 1e-4f ? n.normalized : Vector3.forward;
            float sh = a.trunkR * 1.1f * sz;
            // z0 is how far at lies out from the wall plane along n; it is compared with the
            // clinging offset sh below.
            float z0 = Vector3.Dot(at - wallAt, n);
            float reach = ChainLegK * a.trunkR * sz;
            Vector3 pect = (a.shoulder[0] + a.shoulder[1]) * 0.5f;
            // hipGap equals the pelvis height above at in the upright ClimbHip pose, minus Shrug.
            // The wall-facing rotation there turns about the vertical only, so the y parts of the
            // rest offsets carry over unchanged.
            float hipGap = a.trunk * 0.95f * sz + HipH - Shrug - ((pect - a.chest).y + 0.05f + (a.chest - a.pelvis).y) * sz;
            // fold0 is the previous call's pitch as a fraction of phiMax, or zero on a fresh
            // start. Hip height therefore eases from the clamped climbing height toward full HipH
            // as the body folds over the lip.
            float fold0 = fresh
                ? 0f
                : Mathf.Clamp01(_haulPhi / Mathf.Max(1e-3f, Mathf.Atan2(a.trunk * sz, Mathf.Max(0.01f, ShoulderH - HipH))));
            float h = Mathf.Lerp(Mathf.Clamp(hipGap, BoundStance * HipH, HipH), HipH, Smooth(fold0));
            // rise is the lip's height above the hips, and run is the distance from the hips to
            // the lip at the clinging offset sh.
            float rise = lipY - (at.y + h);
            float run = Mathf.Sqrt(sh * sh + rise * rise);
            float cosTarget = Mathf.Atan2(rise, sh);
            float phiMax = Mathf.Atan2(a.trunk * sz, Mathf.Max(0.01f, ShoulderH - HipH));
            // The target pitch lets a shoulder reach the lip. For example, sh 1, rise 1 and reach
            // 0.5 give acos(0.5/1.414) - atan2(1,1) = 1.209 - 0.785 ≈ 0.42 rad. When reach is at
            // least run, the upright pose already reaches and the target is 0.
            float target = reach < run ? Mathf.Acos(reach / run) - cosTarget : 0f;
            target = Mathf.Clamp(target, 0f, phiMax);
            // On a fresh start or with non-positive dt, the pitch snaps to the target, capped at
            // 0.1 rad, and the damping velocity is cleared.
            if (fresh || dt <= 0f)
            {
                _haulPhi = Mathf.Min(target, 0.1f);
                _haulPhiV = 0f;
            }
            else
            {
                _haulPhi = Mathf.SmoothDamp(_haulPhi, target, ref _haulPhiV, 0.1f, float.PositiveInfinity, dt);
            }
            // The cap keeps the pitch within 0.2 rad above the target, so a sharply falling target
            // pulls the pitch back at once instead of through the 0.1 s damping.
            _haulPhi = Mathf.Min(_haulPhi, Mathf.Max(target, 0f) + 0.2f);
            // fold is the pitch as a fraction of phiMax. A near-zero phiMax counts as fully
            // folded.
            fold = phiMax > 1e-3f ? Mathf.Clamp01(_haulPhi / phiMax) : 1f;
            // The pelvis is pushed off the wall by however much sh exceeds z0, and the push fades
            // to nothing as fold nears 1.
            pelvis = at + Up * h + n * (Mathf.Max(0f, sh - z0) * (1f - Smooth(fold)));
            spine = (Up * Mathf.Cos(_haulPhi) - n * Mathf.Sin(_haulPhi)).normalized;
            // Forward is the into-wall direction tipped down by the pitch, and up is the spine.
            // Rotating the rest-pose chest and shoulder offsets by this frame places them on the
            // pitched torso.
            Quaternion rot = Quaternion.LookRotation((-n * Mathf.Cos(_haulPhi) - Up * Mathf.Sin(_haulPhi)).normalized, spine);
            Vector3 chest = pelvis + rot * (a.chest - a.pelvis) * sz;
            shL = chest + rot * (a.shoulder[0] - a.chest) * sz;
            shR = chest + rot * (a.shoulder[1] - a.chest) * sz;
        }

        /// <summary>
        /// The index is clamped to 0..1, so any out-of-range i reads the nearest side. GripLost,
        /// HandPinned, ShoulderPos and SearchShoulder clamp the same way.
        /// </summary>
        public Vector3 HipPos(int i) {
            return _Hp[Mathf.Clamp(i, 0, 1)];
        }

        /// <summary>
        /// Braced needs a held wall as well. LegsHung is true for any held hang, with or without a
        /// wall.
        /// </summary>
        public bool LegsBraced {
            get { return _held && act == Act.Hang && heldWall != null; }
        }

        public bool LegsHung {
            get { return _held && act == Act.Hang; }
        }

        public bool GripLost(int i) {
            return _gripLost[Mathf.Clamp(i, 0, 1)];
        }

        public bool HandKept(int i) {
            i = Mathf.Clamp(i, 0, 1);
            // A hand stays kept while pinned, while reaching, or while its _easeT is still above
            // zero.
            return _pinOn[i] || _reachOn[i] || _easeT[i] > 0f;
        }

        public bool HandPinned(int i) {
            return _pinOn[Mathf.Clamp(i, 0, 1)];
        }

        /// <summary>The eased weight 0..1 of the gorilla climb wave (toward 1 while climbing on a held wall, else 0).</summary>
        public float ClimbK {
            get {
                return _clK;
            }
        }

        private void ClimbWave(float dt)
        {
            // _clK eases toward 1 over about 0.2 s only while every gate condition holds. Once the
            // gate closes and _clK drops below 0.001, it and all offsets are zeroed, so ClimbBack
            // returns early.
            bool gate = climbOn && Gorilla && act == Act.Hang && _held && heldWall != null;
            _clK = Mathf.SmoothDamp(_clK, gate ? 1f : 0f, ref _clKV, 0.2f, float.PositiveInfinity, dt);
            if (!gate)
            {
                if (_clK < 1e-3f)
                {
                    _clK = 0f;
                    _clCh = _clHip = Vector3.zero;
                    _clAmp = 0f;
                }
                return;
            }
            float TAU = 6.2831855f;
            // duty is 1 minus climbDuty clamped to [BoundStance, 0.95]. For example, climbDuty 0.7
            // gives duty 0.3 and _clMidFL 0.85.
            float duty = 1f - Mathf.Clamp(climbDuty, BoundStance, 0.95f);
            // This exponential filter has a 0.25 s time constant; a 0.25 s frame moves _clHz about
            // 63% of the way to climbHz.
            _clHz = Mathf.Lerp(_clHz, Mathf.Max(0f, climbHz), 1f - Mathf.Exp(-dt / 0.25f));
            // The phase is wrapped into [0,1), so climbPhase 2.3 gives 0.3. The limb phase is
            // shifted by half a cycle, so 0.2 gives _clTouchR 0.7.
            _clPh = climbPhase - Mathf.Floor(climbPhase);
            _clTouchR = Mathf.Repeat(climbLimbPhase - 0.5f, 1f);
            _clMidR = _clTouchR - 0.5f * duty;
            _clMidFL = 1f - 0.5f * duty;
            // Amplitude grows from BoundStance at zero frequency to 1 at 0.6 Hz and above, scaled
            // by ApeClimbBackK. A negative ApeClimbBackK is treated as zero.
            float hzT = Smooth(Mathf.Clamp01(_clHz / 0.6f));
            _clAmp = Mathf.Lerp(BoundStance, 1f, hzT) * Mathf.Max(0f, ApeClimbBackK);
            // f and l run once per cycle, with l 0.05 cycle later, and g follows _clMidFL. tw runs
            // twice per cycle and equals -1 at the touch phase.
            float f = Mathf.Cos(TAU * (_clPh - _clMidR));
            float l = Mathf.Cos(TAU * (_clPh - _clMidR + 0.05f));
            float tw = -Mathf.Cos(2f * TAU * (_clPh - _clTouchR));
            float g = Mathf.Cos(TAU * (_clPh - _clMidFL));
            // A non-negative climbLunge replaces the periodic waves with fixed values. climbLunge2
            // equal to 1 picks the positive sign; any other value picks the negative sign. The
            // amplitude is raised to at least the full ApeClimbBackK.
            if (climbLunge >= 0f)
            {
                float k = climbLunge;
                float sig = climbLunge2 == 1 ? 1f : -1f;
                float ramp = Smooth((k - ChainTrunkZ) / BoundStance);
                tw = Mathf.Lerp(-1.4f, 1.1f, ramp);
                f = sig;
                l = sig * (1f - 0.5f * ramp);
                g = -sig * 0.6f;
                _clAmp = Mathf.Max(_clAmp, Mathf.Max(0f, ApeClimbBackK));
            }
            // ClimbBack reads these fields back during a lunge as _clL for the main wave, _clTw
            // for the offset wave and _clF for the twice-per-cycle wave, which matches this
            // assignment.
            _clF = tw; _clL = f; _clTw = l;
            // Chest and hip offsets use opposite signs, and the hip's third axis follows g rather
            // than f.
            _clCh = new Vector3(6f * tw, 9f * l, 7f * f) * _clAmp;
            _clHip = new Vector3(-4f * tw, -6f * l, -6f * g) * _clAmp;
        }

        private void ClimbBack()
        {
            // This runs after ClimbWave, whose phases and amplitude it reads. It bends spine
            // joints 1 to 5, and joint 0 is left untouched.
            if (_clK < 1e-3f || _clAmp <= 0f)
                return;
            float TAU = 6.2831855f;
            // The 0.05 floor keeps the lag frequency nonzero while the climb rate is near zero.
            float lagFid = TAU * Mathf.Max(0.05f, _clHz);
            for (int i = 1; i < 6; i++)
            {
                float u = _spine.at[i];
                float gv = GorillaGive[i];
                float dfp, gp;
                dfp = _spine.Lag(lagFid, u, out gp);
                float dft, gt;
                dft = _spine.Lag(2f * lagFid, u, out gt);
                // Each joint's wave is shifted by the lag phase _spine.Lag returns at its position
                // u. The twist uses double frequency. Gains of 1/max(0.4, g) boost the swing up to
                // 2.5 times.
                float lagP = 1f / Mathf.Max(0.4f, gp);
                float lagT = 1f / Mathf.Max(0.4f, gt);
                float pL = Mathf.Cos(TAU * (_clPh - _clMidR) + dfp) * lagP;
                float pL2 = Mathf.Cos(TAU * (_clPh - _clMidR + 0.05f) + dfp) * lagP;
                float tL = -Mathf.Cos(2f * TAU * (_clPh - _clTouchR) + dft) * lagT;
                // During a lunge the fixed values from ClimbWave are used without per-joint lag.
                if (climbLunge >= 0f)
                {
                    pL = _clL; pL2 = _clTw; tL = _clF;
                }
                // str turns the degree-scaled amplitude into radians, weighted by the joint's
                // GorillaGive entry.
                float str = _clK * _clAmp * gv * Mathf.Deg2Rad;
                _spine.Kink(i, 2.5f * pL * str, 2f * tL * str, 2.5f * pL2 * str);
            }
        }

        public void EaseTurn(float dur)
        {
            Inertia(dur);
        }

        public Vector3 ShoulderPos(int i) {
            return _S[Mathf.Clamp(i, 0, 1)];
        }

        /// <summary>
        /// The body faces into the wall. The chest is placed so the shoulder midpoint sits a fixed
        /// size-scaled height above at, then moved along n to exactly 1.1 trunkR from the wall
        /// plane. The pelvis and hip follow from rest-pose offsets.
        /// </summary>
        public Vector3 ClimbHip(int i, Vector3 at, Vector3 wallAt, Vector3 n)
        {
            float sz = size;
            i = Mathf.Clamp(i, 0, 1);
            n.y = 0f;
            n = n.sqrMagnitude > 1e-4f ? n.normalized : Vector3.forward;
            Quaternion rot = Quaternion.LookRotation(-n, Vector3.up);
            Vector3 peak = (a.shoulder[0] + a.shoulder[1]) * 0.5f;
            Vector3 chest = at + Vector3.up * (a.trunk * 0.95f * sz + HipH - 0.05f * sz) - rot * (peak - a.chest) * sz;
            // Adding this term sets the chest's signed distance from the wall plane along n,
            // whatever it was before.
            chest += n * (a.trunkR * 1.1f * sz - Vector3.Dot(chest - wallAt, n));
            Vector3 pelv = chest - rot * (a.chest - a.pelvis) * sz;
            return pelv + rot * (a.hip[i] - a.pelvis) * sz;
        }

        /// <summary>
        /// This uses the same chest placement as ClimbHip, so shoulders and hips from the two calls
        /// belong to one consistent clinging pose.
        /// </summary>
        public Vector3 ClimbShoulder(int i, Vector3 at, Vector3 wallAt, Vector3 n)
        {
            float sz = size;
            i = Mathf.Clamp(i, 0, 1);
            n.y = 0f;
            n = n.sqrMagnitude > 1e-4f ? n.normalized : Vector3.forward;
            Quaternion rot = Quaternion.LookRotation(-n, Vector3.up);
            Vector3 peak = (a.shoulder[0] + a.shoulder[1]) * 0.5f;
            Vector3 chest = at + Vector3.up * (a.trunk * 0.95f * sz + HipH - 0.05f * sz) - rot * (peak - a.chest) * sz;
            chest += n * (a.trunkR * 1.1f * sz - Vector3.Dot(chest - wallAt, n));
            return chest + rot * (a.shoulder[i] - a.chest) * sz;
        }

        public Vector3 SearchShoulder(int i) {
            // The negated test also sends a NaN clav to the fallback.
            if (!(a.clav > 0f))
                return _S[Mathf.Clamp(i, 0, 1)];
            return _Ssearch[Mathf.Clamp(i, 0, 1)];
        }

        public Vector3 NominalShoulder(int i, Vector3 feet, Vector3 vel, Vector3? hold, int holdHand, Vector3 facing = default)
        {
            float sz = size;
            i = Mathf.Clamp(i, 0, 1);
            Vector3 ve = Flat(vel);
            facing = Flat(facing);
            // Heading uses velocity when horizontal speed exceeds 0.5, then the given facing, then
            // the current yaw.
            Vector3 dirV = ve.sqrMagnitude > 0.25f ? ve.normalized
                : facing.sqrMagnitude > 1e-4f ? facing.normalized
                : new Vector3(Mathf.Sin(_yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(_yaw * Mathf.Deg2Rad));
            if (hold != null && holdHand >= 0 && holdHand < 2)
            {
                // nat points from the hold toward the feet. The shoulder hangs reach + Shrug along
                // it, with reach clamped to 0.42..1 of ArmReach.
                Vector3 p = feet - hold.Value;
                float rWall = p.magnitude;
                Vector3 nat = rWall > 1e-3f ? p / rWall : -Up;
                Vector3 n = -nat;
                float reach = Mathf.Clamp(rWall - (a.trunk * 0.95f * sz + HipH), 0.42f * ArmReach, ArmReach);
                Vector3 t = dirV - n * Vector3.Dot(dirV, n);
                // If the heading runs along the hang axis, a perpendicular taken from world right
                // stands in.
                if (t.sqrMagnitude < 1e-4f)
                    t = Vector3.Cross(n, Vector3.right);
                // grip rises with speed and saturates at 0.6·sqrt(size); at size 4 it reaches 1 by
                // 1.2 speed. It sets how far the girdle turns about n, with the sign set by which
                // hand holds.
                float grip = Mathf.Clamp01(ve.magnitude / (0.6f * Mathf.Sqrt(sz)));
                Quaternion fwd = Quaternion.LookRotation(
                    Quaternion.AngleAxis((holdHand == 1 ? 1f : -1f) * GirdleFwd * grip, n) * t.normalized,
                    n);
                // The other shoulder is placed from the held shoulder's position using the
                // rest-pose offset between them.
                return hold.Value + nat * (reach + Shrug) + fwd * ((a.shoulder[i] - a.shoulder[holdHand]) * sz);
            }
            // Off a hold, the shoulders sit on a trunk leaning along the heading. The trunk is
            // pitched about the horizontal side axis by vertical speed, clamped to -24..20 degrees
            // and damped by sqrt(size) above size 1.
            Vector3 ax = new Vector3(dirV.z, 0f, -dirV.x);
            Vector3 lean = dirV * (a.trunk * sz) + Up * (ShoulderH - HipH + 0.012f * sz);
            Vector3 dir = lean.normalized;
            Quaternion fwd2 = Quaternion.LookRotation(Vector3.Cross(ax, dir).normalized, dir);
            fwd2 = Quaternion.AngleAxis(Mathf.Clamp(-vel.y * TrickArmK / Mathf.Sqrt(Mathf.Max(1f, sz)), -24f, 20f), ax) * fwd2;
            return feet + Up * HipH + fwd2 * ((a.shoulder[i] - a.pelvis) * sz);
        }

        public float ArmLen {
            get {
                return ArmReach;
            }
        }

        public float HangLen {
            get {
                // This sum matches the hold-to-feet length that NominalShoulder subtracts from
                // when it derives reach.
                return ArmReach + Shrug + a.trunk * 0.95f * size + HipH;
            }
        }

        public float ComFromFeet {
            get {
                // The centre of mass is taken as 43% of the way up the trunk above the hips.
                return HipH + 0.43f * a.trunk * 0.95f * size;
            }
        }

        private float Shrug {
            get {
                // Gibbons scale the shrug by ChainTrunkK; all others use 0.8.
                return 0.07f * size * (Gibbon ? ChainTrunkK : 0.8f);
            }
        }

        public Vector3 HandPos(int i)
        {
            Limb b = _L[Mathf.Clamp(i, 0, 1)];
            // The palm centre is the limb point plus the _offL entry scaled by _iw, plus half a
            // palm along the limb direction.
            return b.at + _offL[b.i] * _iw + b.dir * (a.palm * 0.5f * size);
        }

        public Vector3 Feet {
            get {
                return _anchor;
            }
        }

        public SkinnedMeshRenderer Skin {
            get {
                return _smr;
            }
        }

        public void Drive(Vector3 feet, float yaw = float.NaN)
        {
            if (Out)
                return;
            // The first call cancels routing, walking, queued actions and posture, gets off any
            // mother, and lands the body at feet unless it is grounded or mid-leap.
            if (!_driven)
            {
                _driven = true;
                _route.Clear();
                _routeAt = -1;
                _walking = false;
                busy = Busy.None;
                _pend = false;
                _pendSit = null;
                if (act == Act.Ride)
                    GetOff();
                if (act != Act.Ground && act != Act.Leap)
                    LandOn(new Vector3(feet.x, feet.y, feet.z), _yaw, 0.05f);
            }
            // During a leap only that first-call setup runs; the drive target is not stored.
            if (act == Act.Leap)
                return;
            _driveAt = feet;
            _driveYaw = yaw;
            // Hold state follows grip. Any set grip entry takes hold, and none releases at feet.
            bool wantHold = grip[0].HasValue || grip[1].HasValue;
            if (wantHold && !_held)
                TakeHold();
            else if (!wantHold && _held)
                LetHold(feet);
        }

        public void Undrive()
        {
            _driven = false;
            _driveYaw = float.NaN;
        }

        public bool LeapAt(Vector3 to, System.Action then = null)
        {
            // A leap is started only from the ground. On landing, _driveAt is reset to the landing
            // anchor before the caller's callback runs.
            if (Out || act != Act.Ground)
                return false;
            _route.Clear();
            _routeAt = -1;
            StartLeap(to, surf, () => { _driveAt = _anchor; then?.Invoke(); });
            return true;
        }

        public void Halt()
        {
            // This stops routing and walking only; act, posture and held state are untouched.
            _route.Clear();
            _routeAt = -1;
            _travel = false;
            _walking = false;
            _walkThen = null;
        }

        //==========================================================
        //  Posture
        //==========================================================
        public void Sit(Busy b = Busy.None, float faceYaw = float.NaN)
        {
            if (Out)
                return;
            // Off the ground or while moving, the request is stored in _pendSit, _pendLie and
            // _pendYaw instead of being applied.
            if (act != Act.Ground || _routeAt >= 0 || _walking)
            {
                _pendSit = b;
                _pendLie = false;
                _pendYaw = faceYaw;
                return;
            }
            _sitWant = 1f;
            _lieWant = 0f;
            busy = b;
            if (!float.IsNaN(faceYaw))
                _goalYaw = faceYaw;
        }

        public void Stand()
        {
            _sitWant = 0f;
            _lieWant = 0f;
            busy = Busy.None;
        }

        public void Lie(Busy b = Busy.Sun)
        {
            if (Out)
                return;
            // A lie request is queued the same way as a sit, but with _pendLie set and no yaw
            // stored.
            if (act != Act.Ground || _routeAt >= 0 || _walking)
            {
                _pendSit = b;
                _pendLie = true;
                return;
            }
            _lieWant = 1f;
            _sitWant = 0f;
            busy = b;
        }

        public bool Sitting {
            get {
                // Both postures use the ChainLegK threshold. Sitting also needs _lieK below 0.2,
                // so mid-transition the body can count as neither.
                return act == Act.Ground && _sitK > ChainLegK && _lieK < 0.2f;
            }
        }

        public bool Lying {
            get {
                return act == Act.Ground && _lieK > ChainLegK;
            }
        }

        public bool Hanging {
            get {
                return act == Act.Hang;
            }
        }

        /// <summary>Yaw target in degrees.</summary>
        public void FaceYaw(float y)
        {
            _goalYaw = y;
        }

        public void LookAt(Vector3? p)
        {
            _look = p;
        }

        public void Mouth(float k)
        {
            _jawWant = Mathf.Clamp01(k);
        }

        //==========================================================
        //  Riding on the mother
        //==========================================================
        public void RideOn(SwingPrimate m)
        {
            if (Out || m == null || m.Out)
                return;
            // Riding cancels any route and frees all four limbs, which are neither planted nor
            // swinging. _rideP starts from the current position and _t restarts.
            Inertia(0.35f);
            mother = m;
            act = Act.Ride;
            _route.Clear();
            _routeAt = -1;
            busy = Busy.None;
            _rideP = _P;
            _rideV = Vector3.zero;
            _t = 0f;
            for (int i = 0; i < 4; i++)
            {
                _L[i].down = false;
                _L[i].swing = false;
                _L[i].freeK = 1f;
            }
        }

        public void GetOff()
        {
            if (act != Act.Ride)
                return;
            // The drop point is straight below, using gym.Under and then StandY on the surface
            // found just above it. Without a gym the current height is kept.
            Vector3 fall = _P;
            fall.y = gym != null ? gym.Under(fall) : fall.y;
            if (gym != null)
            {
                surf = gym.SurfAt(fall + Up * 0.05f);
                fall.y = StandY(fall);
            }
            mother = null;
            Inertia(BoundStance);
            LandOn(fall, _yaw, 0.03f);
            _landB = 0.005f;
        }

        public void Step(float dt, bool far)
        {
            if (root == null)
                return;
            _far = far;
            if (Out)
            {
                if (!Dead && _gore != null)
                {
                    bool _ = _gore.Limp;
                }
                return;
            }
            // The negated test also returns on NaN dt, as it does for zero, negative and infinite
            // dt.
            if (!(dt > 0f) || float.IsInfinity(dt))
                return;
            _clock += dt;
            // fear smooths toward _fearWant over 0.4 s while _fearWant decays at 0.06 per second,
            // so a full Fright fades over about 16.7 s.
            fear = Mathf.SmoothDamp(fear, Mathf.Clamp01(_fearWant), ref fearV, 0.4f, float.PositiveInfinity, dt);
            _fearWant = Mathf.MoveTowards(_fearWant, 0f, dt * 0.06f);
            _lagWant = Vector3.zero;
            TrickStep(dt);
            switch (act)
            {
                case Act.Ground:
                    Ground(dt);
                    break;
                case Act.Climb:
                    Climb(dt);
                    break;
                case Act.Shift:
                    Shift(dt);
                    break;
                case Act.Leap:
                    Leap(dt);
                    break;
                case Act.Hang:
                    if (_held)
                        Held(dt);
                    else
                        Hang(dt);
                    break;
                case Act.BarLeap:
                    BarLeap(dt);
                    break;
                case Act.Ride:
                    Ride(dt);
                    break;
            }
            // ClimbWave runs after the mode update so it sees this frame's act and hold, and Solve
            // comes last.
            ClimbWave(dt);
            Solve(dt);
        }

        /// <summary>Startle; decays on its own in Step.</summary>
        public void Fright(float k)
        {
            // Max means a weaker startle never lowers a stronger pending one.
            _fearWant = Mathf.Max(_fearWant, Mathf.Clamp01(k));
        }

        public float React {
            get {
                return _react;
            }
        }

        //==========================================================
        //  Route (GoTo legs via gym.Route)
        //==========================================================
        private void NextLeg()
        {
            // Each leg first walks (grounded) or travels (hanging) to the edge's start, then
            // DoEdge runs. In any other act the call does nothing and the index stays put. Past
            // the last edge the body heads for _goal with no callback.
            if (_routeAt < 0)
                return;
            if (_routeAt >= _route.Count)
            {
                _routeAt = -1;
                if (act == Act.Hang)
                {
                    Travel(_goal, null);
                    return;
                }
                if (act != Act.Ground)
                    return;
                _walkTo = _goal;
                _walking = true;
                _walkPace = _goalPace;
                _walkThen = null;
                // Stuck tracking is reset for the new walk target.
                _stuckT = 0f;
                _stuckBest = float.MaxValue;
                return;
            }
            SwingMonkeyGym.Edge e = _route[_routeAt];
            if (act == Act.Hang)
            {
                Travel(e.a, () => DoEdge(e));
                return;
            }
            if (act != Act.Ground)
                return;
            _walkTo = e.a;
            _walking = true;
            _walkPace = _goalPace;
            _walkThen = () => DoEdge(e);
            _stuckT = 0f;
            _stuckBest = float.MaxValue;
        }

        private void LegDone()
        {
            // A pending GoTo takes precedence and rebuilds the route from scratch.
            if (_pend)
            {
                _pend = false;
                GoTo(_goalSurf, _goal, _goalPace, _goalLeaps, _goalYaw);
                return;
            }
            if (_routeAt < 0)
                return;
            _routeAt++;
            NextLeg();
        }

        private void DoEdge(SwingMonkeyGym.Edge e)
        {
            switch (e.move)
            {
                case SwingMonkeyGym.Move.Pole:
                    StartClimb(gym.poles[e.pole], e.h0, e.h1, e.to, e.b);
                    break;
                case SwingMonkeyGym.Move.Leap:
                    // A leap gets LegDone as its completion callback. Unknown moves advance to the
                    // next leg at once.
                    StartLeap(e.b, e.to, () => LegDone());
                    break;
                case SwingMonkeyGym.Move.Step:
                    StartStep(e.b, e.to);
                    break;
                case SwingMonkeyGym.Move.BarLeap:
                    StartBarLeap(gym.surfs[e.to], e.b);
                    break;
                default:
                    LegDone();
                    break;
            }
        }

        //==========================================================
        //  Helpers
        //==========================================================
        private float StuckFor(float d, float dt)
        {
            // Progress counts only when d beats the best by more than 0.04. With best 1.0, d 0.97
            // keeps the timer running, while d 0.95 resets it.
            if (d < _stuckBest - 0.04f)
            {
                _stuckBest = d;
                _stuckT = 0f;
            }
            else
                _stuckT += dt;
            return _stuckT;
        }

        private float HipH {
            get {
                return (Gibbon ? 0.39f : Gorilla ? 0.25f : 0.255f) * size;
            }
        }

        private float GibbonLean {
            get {
                return BoundStance + 0.4f * _runK;
            }
        }
        private float ShoulderH {
            get {
                return (Gibbon ? 0.50f : Gorilla ? 0.40f : 0.282f) * size;
            }
        }

        private float SeatH {
            get {
                return (Gibbon ? 0.075f : Gorilla ? 0.09f : 0.068f) * size;
            }
        }

        private float StanceSweep {
            get {
                float legLen = (a.thigh + a.shin) * size;
                float h = HipH - 0.035f * size;
                float armLen = (a.upper + a.fore + a.palm) * size;
                float hs = ShoulderH;
                // Each limb's sweep is the chord 2·sqrt(L² - h²) at its height; for example, L 0.5
                // and h 0.3 give 0.8. The shorter of the two, times 0.9, is the result.
                float sLeg = 2f * Mathf.Sqrt(Mathf.Max(0f, legLen * legLen - h * h));
                float sArm = 2f * Mathf.Sqrt(Mathf.Max(0f, armLen * armLen - hs * hs));
                return 0.9f * Mathf.Min(sLeg, sArm);
            }
        }

        /// <summary>The one full frame snapped to the body's current settle weights.</summary>
        private void Pose0(out Vector3 P, out Quaternion Q)
        {
            // The pelvis frame blends stand, sit and lie poses by the smoothed _sitK and then
            // _lieK. A non-gibbon's standing up axis tilts toward the ground height one trunk
            // ahead; a gibbon's leans by GibbonLean.
            Vector3 fd = new Vector3(Mathf.Sin(_yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(_yaw * Mathf.Deg2Rad));
            Vector3 br = new Vector3(fd.z, 0f, -fd.x);
            float k = Smooth(_sitK);
            float l = Smooth(_lieK);
            float trunkLen = a.trunk * size;
            Vector3 lPos, pUp, slump;
            if (!Gibbon)
            {
                float s = _anchor.y;
                float t = StandY(_anchor + fd * trunkLen);
                lPos = _anchor + Up * HipH;
                pUp = (fd * trunkLen + Up * (t + ShoulderH - (s + HipH) + 0.012f * size)).normalized;
                slump = Vector3.Cross(br, pUp).normalized;
            }
            else
            {
                lPos = _anchor + Up * HipH;
                pUp = (Up + fd * GibbonLean).normalized;
                slump = Vector3.Cross(br, pUp).normalized;
            }
            // Grooming, eating and slapping lean the seated trunk forward, sleeping leans it
            // further, and other states lean it slightly back.
            float lean = busy == Busy.Groom || busy == Busy.Eat || busy == Busy.Slap ? BoundStance
                : busy == Busy.Sleep ? 0.55f : -0.14f;
            if (Gibbon)
                lean -= 0.05f;
            Vector3 seatUp = (Up + fd * lean).normalized;
            Vector3 seatR = Vector3.Cross(br, seatUp).normalized;
            Vector3 sPos = _anchor + Up * SeatH;
            Vector3 sFwd = fd;
            Vector3 sUp = -Up;
            Vector3 lieAt = _anchor + Up * (a.trunkR * size * 0.8f);
            // Lying turns up toward forward and right toward down.
            Vector3 mUp = Vector3.Slerp(Vector3.Slerp(pUp, seatUp, k), sFwd, l);
            Vector3 mRt = Vector3.Slerp(Vector3.Slerp(slump, seatR, k), sUp, l);
            // The two axes are slerped separately, so right is re-orthogonalised against up before
            // LookRotation.
            mRt = (mRt - mUp * Vector3.Dot(mRt, mUp)).normalized;
            P = Vector3.Lerp(Vector3.Lerp(lPos, sPos, k), lieAt, l);
            Q = Quaternion.LookRotation(mRt, mUp);
        }
    }
}
