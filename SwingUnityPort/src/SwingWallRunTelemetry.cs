/*
 * Records a snapshot of the player's wall-run, movement, camera, aiming-hand and held-gun state on
 * each physics step into a fixed-size ring buffer, and writes the buffer to a CSV file when a key
 * is pressed. A load hook attaches the component to the first player motor it finds. Each
 * FixedUpdate runs Sample, which calls Resolve to find sibling components and bind their private
 * fields by reflection, then packs one Row. Update polls the keys: the dump key streams rows
 * oldest-first through Dump, and the clear key resets the ring's head and count. Values that
 * cannot be read become NaN, zero or false, and NaN is written as an empty CSV cell.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Per-step telemetry for the wall-run. One row per physics step, kept in a ring
    /// buffer and written to CSV on demand.
    ///
    /// Besides the wall-run state it records the camera (forward, up, pitch, position
    /// in the wall basis), the aiming hands (grip, wrist and shoulder positions, the
    /// grip-to-wrist gaps and reaches) and the held gun prop's root.
    ///
    /// Private wall-run and rig state is read through reflection.
    ///
    /// Keys: K dumps (F8 is an alias — macOS steals the F-row), J clears. Writes to
    /// WallRunLogs under the working directory; falls back to persistentDataPath.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class SwingWallRunTelemetry : MonoBehaviour
    {
        /// <summary>
        /// Write the buffer to CSV. K by default — macOS eats the F-row.
        /// </summary>
        [Tooltip("Write the buffer to CSV. K by default — macOS eats the F-row.")]
        public KeyCode dumpKey = KeyCode.K;

        /// <summary>Alias for the dump key, for whoever has standard F-keys on.</summary>
        [Tooltip("Alias for the dump key, for whoever has standard F-keys on.")]
        public KeyCode dumpKeyAlt = KeyCode.F8;

        /// <summary>Clear the buffer and start a clean take.</summary>
        [Tooltip("Clear the buffer and start a clean take.")]
        public KeyCode clearKey = KeyCode.J;

        /// <summary>
        /// Seconds of history kept. 60s at 50Hz is 3000 rows.
        /// </summary>
        [Tooltip("Seconds of history kept. 60s at 50Hz is 3000 rows.")]
        [Range(5f, 240f)]
        public float historySeconds = 60f;

        /// <summary>
        /// Record every step, or only while a wall run is live (plus the approach and the
        /// aftermath). Everything is cheaper than missing the frame that mattered.
        /// </summary>
        [Tooltip("Record every step, or only while a wall run is live (plus the approach and the aftermath). Everything is cheaper than missing the frame that mattered.")]
        public bool recordAlways = true;

        /// <summary>
        /// One flat value-type record per sampled step. Each field becomes one CSV column in Dump,
        /// in the same order as the header, except minY and maxY, which are derived at dump time. A
        /// float left as NaN means the value could not be read, and it comes out blank.
        /// </summary>
        private struct Row
        {
            /// <summary>
            /// Time.time read inside FixedUpdate, plus the fixed step length used for that sample.
            /// </summary>
            public float t, dt;
            /// <summary>
            /// Flags from the spin attack and the motor at the moment of sampling.
            /// </summary>
            public bool sliding, leaping, grounded, ownsVel, groundLike;
            /// <summary>
            /// Raw private spin-attack values; NaN when the field was not found by reflection.
            /// </summary>
            public float entryT, side;
            public float speed, planeAlong, planeClimb;
            /// <summary>
            /// Rigidbody position, then its linear velocity on the next line.
            /// </summary>
            public float px, py, pz;
            public float vx, vy, vz;
            /// <summary>
            /// Wall normal (n), wall forward (f) and wall direction (d), copied from the spin
            /// attack as world vectors, or zero when the field is absent.
            /// </summary>
            public float nx, ny, nz, fx, fy, fz, dx, dy, dz;
            /// <summary>
            /// baseY and topY only mean something when hasBase or hasTop is set. recatchIn is the
            /// seconds left until the stored recatch time, clamped at zero.
            /// </summary>
            public float baseY, topY, floorDwell, lostFor, recatchIn;
            public bool hasBase, hasTop;
            /// <summary>
            /// Raw stick input, the two yaw angles from the camera rig and the motor, and the
            /// motor's ground target speed.
            /// </summary>
            public float moveX, moveY, camYaw, facingYaw, targetSpeed;
            /// <summary>
            /// Button states from SwingInput; each is false when there is no input component.
            /// </summary>
            public bool jump, ltHeld, rtHeld, rbHeld;
            public float driftBlend, flashStop, driftSide;
            public bool flying;
            public float flyYaw, flyPitch, flyBank, flightPose;
            /// <summary>
            /// Camera forward and up vectors in world space, or zero without a camera.
            /// </summary>
            public float cfx, cfy, cfz;
            public float cux, cuy, cuz;
            /// <summary>
            /// camPitch is the camera's Euler x in degrees (0 to 360), and lookLat is the cosine
            /// between the camera forward, projected onto the wall plane, and the along axis.
            /// </summary>
            public float camPitch, lookLat;
            /// <summary>
            /// The derived climb axis of the wall basis, and the spin attack's wall orientation
            /// value.
            /// </summary>
            public float climbX, climbY, climbZ, wallOrient;
            /// <summary>
            /// Camera world position, its offset from the capsule reference point split into
            /// normal, along and climb components, and the offset's full length.
            /// </summary>
            public float cpx, cpy, cpz, camOut, camAlong, camUp, camDist;
            public float lookX, lookY;
            public float penPush;
            public int penCount;
            /// <summary>
            /// Empty while the wall run is live; otherwise the spin attack's static last end
            /// reason.
            /// </summary>
            public string endReason;
            public float rigYaw, rigPitch;
            /// <summary>
            /// True only on steps where the gunner reported first person active.
            /// </summary>
            public bool gunnerFP;
            public string gunnerView, gunnerWeapon;
            public float aimBlend, swapLower, fightStance;
            // ---- The aiming hands. -------------------------------------------------
            //   gapL / gapR   distance from each grip to its wrist bone.
            //   gripLx..Rz    fore-grip (L) and rear-grip (R) world positions.
            //   wristLx..Rz   wrist bone world positions, per hand.
            //   shoulder*     shoulder joint world positions, per hand.
            //   maxReach/reachL/reachR   arm length and shoulder-to-grip distances.
            public float gapL, gapR;
            public float gripLx, gripLy, gripLz;
            public float gripRx, gripRy, gripRz;
            public float wristLx, wristLy, wristLz;
            public float wristRx, wristRy, wristRz;
            public float shoulderLx, shoulderLy, shoulderLz;
            public float shoulderRx, shoulderRy, shoulderRz;
            public float maxReach, reachL, reachR;
            /// <summary>
            /// World position of the active gun prop's root, then its Euler angles in degrees, each
            /// in 0 to 360.
            /// </summary>
            public float gunRootX, gunRootY, gunRootZ;
            public float gunRootPitch, gunRootYaw, gunRootRoll;
        }

        /// <summary>
        /// Ring storage sized once in Awake. Later edits to historySeconds do not resize it.
        /// </summary>
        private Row[] _buf;
        /// <summary>
        /// Index of the slot the next sample will overwrite. Once the ring is full, it is also the
        /// oldest row.
        /// </summary>
        private int _head;
        /// <summary>
        /// Number of valid rows. It grows to _buf.Length and then stays there while older rows are
        /// overwritten.
        /// </summary>
        private int _count;

        /// <summary>
        /// Component references cached by Resolve. Any that are still null are looked up again on
        /// every step.
        /// </summary>
        private SwingPlayerMotor _motor;
        private SwingSpinAttack _spin;
        private SwingInput _input;
        private SwingCameraRig _rig;
        private Rigidbody _rb;
        private SwingGunner _gunner;
        private SwingProceduralRig _procRig;
        private SwingCombat _combat;

        /// <summary>
        /// Private spin-attack fields used by Flt, Bln, V2 and V3. Each stays null if GetField did
        /// not find it.
        /// </summary>
        private FieldInfo _fEntryT, _fSpeed, _fPlanar, _fNormal, _fForward, _fDir,
            _fBaseY, _fTopY, _fHasBase, _fHasTop, _fFloorDwell, _fLostFor, _fRecatchAt, _fSide;
        /// <summary>
        /// Set after the first reflection pass even if some fields came back null, so the lookup
        /// happens once per component instance.
        /// </summary>
        private bool _reflected;
        /// <summary>
        /// Procedural-rig shoulder transforms and arm segment lengths, read only while aiming in
        /// first person.
        /// </summary>
        private FieldInfo _fLShoulder, _fRShoulder, _fArmUpper, _fArmFore;
        /// <summary>
        /// One held-prop field per weapon on the gunner. Sample picks one by the current weapon.
        /// </summary>
        private FieldInfo _fRifleProp, _fShotgunProp, _fSniperProp, _fPistolProp;
        /// <summary>
        /// Latches for the rig and gunner reflection passes. Each pass runs only once its target
        /// component exists.
        /// </summary>
        private bool _reflectedRig;
        private bool _reflectedGunner;

        /// <summary>
        /// Runs once after the first scene has loaded. If no motor exists at that moment, nothing
        /// is added.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // The scene serializes its MonoBehaviours, so a reflective installer is
            // how this ships on scene one. Idempotent.
            SwingPlayerMotor m = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            if (m != null && m.GetComponent<SwingWallRunTelemetry>() == null)
                m.gameObject.AddComponent<SwingWallRunTelemetry>();
        }

        /// <summary>
        /// Capacity is the history length divided by the physics step, rounded up, with a floor of
        /// 64 rows. For example, 60 s at a 0.02 s step gives 3000 rows. The 0.001 floor on the step
        /// avoids dividing by zero.
        /// </summary>
        private void Awake()
        {
            int cap = Mathf.Max(64, Mathf.CeilToInt(historySeconds / Mathf.Max(0.001f, Time.fixedDeltaTime)));
            _buf = new Row[cap];
        }

        /// <summary>
        /// Fills each missing reference from the motor's object, its children or its movement
        /// camera. It returns false, so the step is skipped, until the motor, spin attack and
        /// rigidbody all exist. The optional components may stay null, and Sample guards each use
        /// of them.
        /// </summary>
        private bool Resolve()
        {
            if (_motor == null) _motor = GetComponent<SwingPlayerMotor>();
            if (_spin == null && _motor != null) _spin = _motor.GetComponent<SwingSpinAttack>();
            if (_input == null && _motor != null) _input = _motor.GetComponent<SwingInput>();
            if (_rb == null && _motor != null) _rb = _motor.GetComponent<Rigidbody>();
            if (_rig == null && _motor != null && _motor.movementCamera != null)
                _rig = _motor.movementCamera.GetComponent<SwingCameraRig>();
            if (_gunner == null && _motor != null) _gunner = _motor.GetComponent<SwingGunner>();
            if (_procRig == null && _motor != null) _procRig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (_combat == null && _motor != null) _combat = _motor.GetComponent<SwingCombat>();
            // Only these three are required, because Sample reads them without null checks.
            if (_motor == null || _spin == null || _rb == null) return false;

            // The fields are read with NonPublic and Instance flags. A field that is missing just
            // yields null, which the readers below turn into a neutral value.
            if (!_reflected)
            {
                Type t = typeof(SwingSpinAttack);
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                _fEntryT = t.GetField("_wallEntryT", flags);
                _fSpeed = t.GetField("_wallSpeed", flags);
                _fPlanar = t.GetField("_wallPlanarVelocity", flags);
                _fNormal = t.GetField("_wallNormal", flags);
                _fForward = t.GetField("_wallForward", flags);
                _fDir = t.GetField("_wallDir", flags);
                _fBaseY = t.GetField("_wallBaseY", flags);
                _fTopY = t.GetField("_wallTopY", flags);
                _fHasBase = t.GetField("_hasWallBase", flags);
                _fHasTop = t.GetField("_hasWallTop", flags);
                _fFloorDwell = t.GetField("_wallFloorDwell", flags);
                _fLostFor = t.GetField("_wallLostFor", flags);
                _fRecatchAt = t.GetField("_wallRecatchAt", flags);
                _fSide = t.GetField("_wallSide", flags);
                _reflected = true;
            }

            // Waits for the procedural rig to appear before reflecting, because Resolve may find
            // it on a later step than the motor.
            if (!_reflectedRig && _procRig != null)
            {
                Type t = typeof(SwingProceduralRig);
                BindingFlags f = BindingFlags.NonPublic | BindingFlags.Instance;
                _fLShoulder = t.GetField("_leftShoulderJoint", f);
                _fRShoulder = t.GetField("_rightShoulderJoint", f);
                _fArmUpper = t.GetField("_armUpper", f);
                _fArmFore = t.GetField("_armFore", f);
                _reflectedRig = true;
            }

            // The gunner's held props, one per weapon, so the active one's root can be read.
            if (!_reflectedGunner && _gunner != null)
            {
                Type t = typeof(SwingGunner);
                BindingFlags f = BindingFlags.NonPublic | BindingFlags.Instance;
                _fRifleProp = t.GetField("_rifleProp", f);
                _fShotgunProp = t.GetField("_shotgunProp", f);
                _fSniperProp = t.GetField("_sniperProp", f);
                _fPistolProp = t.GetField("_pistolProp", f);
                _reflectedGunner = true;
            }

            return true;
        }

        /// <summary>
        /// Each of these readers takes the value from _spin only. A null FieldInfo gives NaN, false
        /// or a zero vector rather than throwing, so an unmatched field shows up as a blank or zero
        /// column.
        /// </summary>
        private float Flt(FieldInfo f) => f == null ? float.NaN : (float)f.GetValue(_spin);
        private bool Bln(FieldInfo f) => f != null && (bool)f.GetValue(_spin);
        private Vector2 V2(FieldInfo f) => f == null ? Vector2.zero : (Vector2)f.GetValue(_spin);
        private Vector3 V3(FieldInfo f) => f == null ? Vector3.zero : (Vector3)f.GetValue(_spin);

        /// <summary>
        /// Sampling in FixedUpdate ties each row to one physics step, which is why the buffer
        /// capacity is derived from the fixed timestep.
        /// </summary>
        private void FixedUpdate()
        {
            // One bad frame must not kill telemetry for the rest of the session.
            try { Sample(); }
            catch (Exception e)
            {
                // Only the first failure is logged, and later ones pass silently. The step that
                // threw adds no row, so the time column shows a gap there.
                if (!_sampleWarned)
                {
                    _sampleWarned = true;
                    Debug.LogWarning("[SWING] wall-run telemetry · sample skipped: " + e);
                }
            }
        }

        /// <summary>
        /// Latched on the first sampling failure and never reset for the life of the component.
        /// </summary>
        private bool _sampleWarned;

        /// <summary>
        /// Reads everything for one step, derives the wall basis and camera offsets, and then
        /// writes a single Row into the ring. If Resolve fails, or if recordAlways is off and no
        /// wall slide is live, the step adds nothing.
        /// </summary>
        private void Sample()
        {
            if (!Resolve()) return;
            // With recordAlways off, only steps where WallSliding is true are recorded.
            if (!recordAlways && !_spin.WallSliding) return;

            Vector3 pos = _rb.position;
            Vector3 vel = _rb.linearVelocity;
            Vector3 n = V3(_fNormal);
            Vector3 fwd = V3(_fForward);
            Vector3 dir = V3(_fDir);
            Vector2 planar = V2(_fPlanar);
            // Without an input component, stick values record as zero.
            Vector2 move = _input != null ? _input.Move : Vector2.zero;
            Vector2 look = _input != null ? _input.Look : Vector2.zero;

            // ---- The aiming hands, and where the wrist bones actually are. Only
            // while the gunner is in first person and the procedural rig exists.
            Vector3 gripL = Vector3.zero, gripR = Vector3.zero, wristL = Vector3.zero, wristR = Vector3.zero;
            // Gaps stay NaN, and so stay blank in the CSV, unless first-person aiming and the rig
            // both exist and the matching wrist bone is present.
            float gapL = float.NaN, gapR = float.NaN;
            // This one flag gates the hand, reach and gun-prop blocks, and it is also stored as
            // gunnerFP.
            bool gunnerAim = _gunner != null && _gunner.FirstPersonActive;
            if (gunnerAim && _procRig != null)
            {
                gripL = _gunner.CurrentForeGripWorld;
                gripR = _gunner.CurrentRearGripWorld;
                Transform wl = _procRig.BoneWristL, wr = _procRig.BoneWristR;
                // The implicit bool test on a Unity object is also false for a destroyed
                // transform, so a missing wrist leaves that hand's gap NaN.
                if (wl) { wristL = wl.position; gapL = Vector3.Distance(gripL, wristL); }
                if (wr) { wristR = wr.position; gapR = Vector3.Distance(gripR, wristR); }
            }

            // ---- Reach: the shoulder joints, the summed arm segment length, and the
            // distance from each shoulder to its grip.
            Vector3 shoulderL = Vector3.zero, shoulderR = Vector3.zero;
            float maxReach = float.NaN, reachL = float.NaN, reachR = float.NaN;
            if (gunnerAim && _procRig != null)
            {
                // Shoulder transforms come from the reflected private rig fields. A missing field
                // or value leaves that shoulder at zero and its reach at NaN.
                Transform sL = _fLShoulder != null ? (Transform)_fLShoulder.GetValue(_procRig) : null;
                Transform sR = _fRShoulder != null ? (Transform)_fRShoulder.GetValue(_procRig) : null;
                if (sL) shoulderL = sL.position;
                if (sR) shoulderR = sR.position;
                // Arm length is the sum of the upper and fore segment lengths. For example, 0.3 +
                // 0.28 gives a maxReach of 0.58, which can be compared with reachL and reachR.
                if (_fArmUpper != null && _fArmFore != null)
                    maxReach = (float)_fArmUpper.GetValue(_procRig) + (float)_fArmFore.GetValue(_procRig);
                if (sL) reachL = Vector3.Distance(shoulderL, gripL);
                if (sR) reachR = Vector3.Distance(shoulderR, gripR);
            }

            // ---- The gunner's held prop for the current weapon.
            Vector3 gunRootPos = Vector3.zero, gunRootRot = Vector3.zero;
            if (gunnerAim && _gunner != null)
            {
                // Any weapon other than Rifle, Shotgun or Sniper falls through to the pistol prop
                // field.
                FieldInfo pf = _gunner.Current == SwingGunner.Weapon.Rifle ? _fRifleProp
                    : _gunner.Current == SwingGunner.Weapon.Shotgun ? _fShotgunProp
                    : _gunner.Current == SwingGunner.Weapon.Sniper ? _fSniperProp : _fPistolProp;
                // A missing field or an unset prop leaves the gun root position and rotation at
                // zero.
                SwingGunProp prop = pf != null ? (SwingGunProp)pf.GetValue(_gunner) : null;
                if (prop != null && prop.root != null)
                {
                    gunRootPos = prop.root.position;
                    gunRootRot = prop.root.eulerAngles;
                }
            }

            // ---- Wall basis ------------------------------------------------------
            // Climb axis: the wall normal crossed with the wall forward, flipped to
            // point up. The along axis completes the basis on the wall plane and is
            // flipped to agree with the wall forward.
            Vector3 climb = Vector3.Cross(n, fwd);
            if (climb.y < 0f) climb = -climb;            // normalize to "up the wall"
            Vector3 along = Vector3.Cross(climb, n);
            // Worked case: normal (1,0,0) and forward (0,0,1) give a cross product of (0,-1,0),
            // flipped to climb (0,1,0). Then climb crossed with the normal gives (0,0,-1), which
            // points against forward, so along becomes (0,0,1). If the normal or forward is zero,
            // both axes stay zero and every wall-basis projection records 0.
            if (Vector3.Dot(along, fwd) < 0f) along = -along;

            // ---- Camera ----------------------------------------------------------
            Vector3 cforward = Vector3.zero, cup = Vector3.zero;
            // camPitch stays NaN and lookLat stays 0 when there is no movement camera.
            float camPitch = float.NaN, lookLat = 0f;
            Camera cam = _motor.movementCamera;
            if (cam != null)
            {
                Transform ct = cam.transform;
                cforward = ct.forward;
                cup = ct.up;
                // Euler x is reported in 0 to 360, so a small upward pitch reads near 360 rather
                // than as a negative number.
                camPitch = ct.eulerAngles.x;
            }
            // Camera origin relative to a point 0.9 above the capsule, expressed in the
            // wall basis: out along the normal, along the wall, and up the climb axis.
            Vector3 cpos = cam != null ? cam.transform.position : Vector3.zero;
            // Without a camera the offset is zero, so camOut, camAlong, camUp and camDist all
            // record 0.
            Vector3 lockDelta = cam != null
                ? cpos - (pos + Vector3.up * 0.9f)
                : Vector3.zero;
            // Each component is a dot product with one basis axis. camDist is the full offset
            // length, independent of the basis.
            float camOut = Vector3.Dot(lockDelta, n);
            float camAlong = Vector3.Dot(lockDelta, along);
            float camUp = Vector3.Dot(lockDelta, climb);
            float camDist = lockDelta.magnitude;
            // Skips the projection when the normal is near zero, since the wall plane would be
            // undefined.
            if (cam != null && n.sqrMagnitude > 0.0001f)
            {
                // The camera forward on the wall plane, against the along axis.
                Vector3 proj = Vector3.ProjectOnPlane(cforward, n);
                // A camera looking almost straight along the normal projects to near zero, and
                // then lookLat stays 0 instead of normalizing a tiny vector.
                if (proj.sqrMagnitude > 0.0001f)
                    lookLat = Vector3.Dot(proj.normalized, along);
            }

            // Every value is copied into the row now, so later changes to the components do not
            // alter recorded rows.
            Row row = new Row
            {
                t = Time.time,
                dt = Time.fixedDeltaTime,
                sliding = _spin.WallSliding,
                leaping = _spin.WallLeaping,
                grounded = _motor.Grounded,
                ownsVel = _motor.WallRunOwnsVelocity,
                groundLike = _motor.WallRunGroundLike,
                entryT = Flt(_fEntryT),
                side = Flt(_fSide),
                speed = Flt(_fSpeed),
                planeAlong = planar.x,
                planeClimb = planar.y,
                px = pos.x, py = pos.y, pz = pos.z,
                vx = vel.x, vy = vel.y, vz = vel.z,
                nx = n.x, ny = n.y, nz = n.z,
                fx = fwd.x, fy = fwd.y, fz = fwd.z,
                dx = dir.x, dy = dir.y, dz = dir.z,
                baseY = Flt(_fBaseY),
                topY = Flt(_fTopY),
                hasBase = Bln(_fHasBase),
                hasTop = Bln(_fHasTop),
                floorDwell = Flt(_fFloorDwell),
                lostFor = Flt(_fLostFor),
                recatchIn = Mathf.Max(0f, Flt(_fRecatchAt) - Time.time),
                moveX = move.x,
                moveY = move.y,
                camYaw = _rig != null ? _rig.CameraYawDegrees : float.NaN,
                facingYaw = _motor.FacingYaw,
                targetSpeed = _motor.CurrentGroundTargetSpeed,
                jump = _input != null && _input.JumpPressed,
                ltHeld = _input != null && _input.WallRunLeftHeld,
                rtHeld = _input != null && _input.WallRunRightHeld,
                rbHeld = _input != null && _input.PoseModifierHeld,
                driftBlend = _motor.DriftBlend,
                flashStop = _motor.FlashStopBlend,
                driftSide = _motor.DriftTurnSide,
                flying = _motor.Flying,
                flyYaw = _motor.FlightYawDeg,
                flyPitch = _motor.FlightPitchDeg,
                flyBank = _motor.FlightBankDeg,
                flightPose = _motor.FlightPoseBlend,
                cfx = cforward.x, cfy = cforward.y, cfz = cforward.z,
                cux = cup.x, cuy = cup.y, cuz = cup.z,
                camPitch = camPitch,
                lookLat = lookLat,
                climbX = climb.x, climbY = climb.y, climbZ = climb.z,
                wallOrient = _spin.WallOrient,
                cpx = cpos.x, cpy = cpos.y, cpz = cpos.z,
                camOut = camOut, camAlong = camAlong, camUp = camUp, camDist = camDist,
                lookX = look.x,
                lookY = look.y,
                penPush = _motor.LastPenetrationPush,
                penCount = _motor.PenetrationsThisStep,
                endReason = _spin.WallSliding ? "" : SwingSpinAttack.LastEndReason,
                rigYaw = _rig != null ? _rig.CameraYawDegrees : float.NaN,
                rigPitch = _rig != null ? _rig.CameraPitchDegrees : float.NaN,
                gunnerFP = gunnerAim,
                gunnerView = _gunner != null ? _gunner.View.ToString() : "",
                gunnerWeapon = _gunner != null ? _gunner.Current.ToString() : "",
                aimBlend = _gunner != null ? _gunner.AimBlend : float.NaN,
                swapLower = _gunner != null ? _gunner.SwapLowerAmount : float.NaN,
                fightStance = _combat != null ? _combat.FightStance : float.NaN,
                gapL = gapL, gapR = gapR,
                gripLx = gripL.x, gripLy = gripL.y, gripLz = gripL.z,
                gripRx = gripR.x, gripRy = gripR.y, gripRz = gripR.z,
                wristLx = wristL.x, wristLy = wristL.y, wristLz = wristL.z,
                wristRx = wristR.x, wristRy = wristR.y, wristRz = wristR.z,
                shoulderLx = shoulderL.x, shoulderLy = shoulderL.y, shoulderLz = shoulderL.z,
                shoulderRx = shoulderR.x, shoulderRy = shoulderR.y, shoulderRz = shoulderR.z,
                maxReach = maxReach, reachL = reachL, reachR = reachR,
                gunRootX = gunRootPos.x, gunRootY = gunRootPos.y, gunRootZ = gunRootPos.z,
                gunRootPitch = gunRootRot.x, gunRootYaw = gunRootRot.y, gunRootRoll = gunRootRot.z
            };

            // Overwrites the oldest slot once the ring is full. For example, with 3000 slots,
            // sample 3001 lands at index 0 and _head moves to 1.
            _buf[_head] = row;
            _head = (_head + 1) % _buf.Length;
            if (_count < _buf.Length) _count++;
        }

        /// <summary>
        /// Keys are polled in Update, because key-down events are tracked per rendered frame. Dump
        /// wins if both it and clear fire in the same frame.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(dumpKey) || Input.GetKeyDown(dumpKeyAlt))
                Dump();
            else if (Input.GetKeyDown(clearKey))
            {
                // Only the indices reset. Old rows stay in the array, but Dump never reads past
                // _count, so they are unreachable.
                _head = 0;
                _count = 0;
                Debug.Log("[SWING] TELEMETRY cleared — buffer empty, take a clean run.");
            }
        }

        /// <summary>
        /// Formats a float for a CSV cell.
        /// </summary>
        private static string F(float f)
        {
            // NaN becomes an empty cell, which marks values that were unavailable.
            if (float.IsNaN(f)) return "";
            // Up to four decimals with trailing zeros dropped, and always a '.' decimal mark, so a
            // locale comma can never split a column.
            return f.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Flags are written as 1 or 0.
        /// </summary>
        private static string B(bool b) => b ? "1" : "0";

        /// <summary>
        /// Builds the whole CSV in memory, oldest row first, and writes it to one file. The buffer
        /// is left intact, so repeated dumps include the same rows again.
        /// </summary>
        private void Dump()
        {
            // An empty buffer writes no file and only logs a warning.
            if (_count == 0)
            {
                Debug.LogWarning("[SWING] TELEMETRY empty — nothing to write.");
                return;
            }

            // The capacity is an estimate of 240 characters per row. The builder grows if a row is
            // longer.
            StringBuilder sb = new StringBuilder(_count * 240);
            // The header order must match the append order below, cell for cell. minY and maxY
            // have no Row field and are computed per row in the loop.
            sb.Append("t,dt,sliding,leaping,grounded,ownsVel,groundLike,entryT,side,")
              .Append("speed,planeAlong,planeClimb,px,py,pz,vx,vy,vz,")
              .Append("nx,ny,nz,fx,fy,fz,dx,dy,dz,")
              .Append("baseY,hasBase,topY,hasTop,minY,maxY,")
              .Append("floorDwell,lostFor,recatchIn,moveX,moveY,camYaw,facingYaw,targetSpeed,")
              .Append("jump,ltHeld,rtHeld,rbHeld,driftBlend,flashStop,driftSide,")
              .Append("flying,flyYaw,flyPitch,flyBank,flightPose,")
              .Append("cfx,cfy,cfz,cux,cuy,cuz,camPitch,lookLat,")
              .Append("climbX,climbY,climbZ,wallOrient,")
              .Append("cpx,cpy,cpz,camOut,camAlong,camUp,camDist,")
              .Append("lookX,lookY,penPush,penCount,rigYaw,rigPitch,endReason,")
              .Append("gunnerFP,gunnerView,gunnerWeapon,aimBlend,swapLower,fightStance,")
              .Append("gapL,gapR,gripLx,gripLy,gripLz,gripRx,gripRy,gripRz,")
              .Append("wristLx,wristLy,wristLz,wristRx,wristRy,wristRz,")
              .Append("shoulderLx,shoulderLy,shoulderLz,shoulderRx,shoulderRy,shoulderRz,")
              .Append("maxReach,reachL,reachR,")
              .Append("gunRootX,gunRootY,gunRootZ,gunRootPitch,gunRootYaw,gunRootRoll\n");

            // Reads the spin attack's current wallBottomEdge at dump time, not the value at each
            // sample, or 0 when there is no spin attack.
            float top = _spin != null ? _spin.wallBottomEdge : 0f;
            // Before the ring fills, rows sit at indices 0 through _count-1. After it fills, the
            // oldest row is at _head.
            int start = _count < _buf.Length ? 0 : _head;
            for (int i = 0; i < _count; i++)
            {
                // For example, with a capacity of 3000 and _head at 5 when full, rows are read
                // from indices 5 through 2999 and then 0 through 4.
                Row r = _buf[(start + i) % _buf.Length];
                // minY is baseY raised by the edge value, and maxY is topY lowered by it. For
                // example, a baseY of 2 and an edge of 0.5 give a minY of 2.5. Each is blank when
                // its flag is unset.
                float minY = r.hasBase ? r.baseY + top : float.NaN;
                float maxY = r.hasTop ? r.topY - top : float.NaN;
                // Strings are appended as they are, with null turned into empty, and penCount is
                // written as a plain integer.
                sb.Append(F(r.t)).Append(',').Append(F(r.dt)).Append(',')
                  .Append(B(r.sliding)).Append(',').Append(B(r.leaping)).Append(',')
                  .Append(B(r.grounded)).Append(',').Append(B(r.ownsVel)).Append(',')
                  .Append(B(r.groundLike)).Append(',').Append(F(r.entryT)).Append(',')
                  .Append(F(r.side)).Append(',')
                  .Append(F(r.speed)).Append(',').Append(F(r.planeAlong)).Append(',')
                  .Append(F(r.planeClimb)).Append(',')
                  .Append(F(r.px)).Append(',').Append(F(r.py)).Append(',').Append(F(r.pz)).Append(',')
                  .Append(F(r.vx)).Append(',').Append(F(r.vy)).Append(',').Append(F(r.vz)).Append(',')
                  .Append(F(r.nx)).Append(',').Append(F(r.ny)).Append(',').Append(F(r.nz)).Append(',')
                  .Append(F(r.fx)).Append(',').Append(F(r.fy)).Append(',').Append(F(r.fz)).Append(',')
                  .Append(F(r.dx)).Append(',').Append(F(r.dy)).Append(',').Append(F(r.dz)).Append(',')
                  .Append(F(r.baseY)).Append(',').Append(B(r.hasBase)).Append(',')
                  .Append(F(r.topY)).Append(',').Append(B(r.hasTop)).Append(',')
                  .Append(F(minY)).Append(',').Append(F(maxY)).Append(',')
                  .Append(F(r.floorDwell)).Append(',').Append(F(r.lostFor)).Append(',')
                  .Append(F(r.recatchIn)).Append(',').Append(F(r.moveX)).Append(',')
                  .Append(F(r.moveY)).Append(',').Append(F(r.camYaw)).Append(',')
                  .Append(F(r.facingYaw)).Append(',').Append(F(r.targetSpeed)).Append(',')
                  .Append(B(r.jump)).Append(',').Append(B(r.ltHeld)).Append(',')
                  .Append(B(r.rtHeld)).Append(',').Append(B(r.rbHeld)).Append(',')
                  .Append(F(r.driftBlend)).Append(',').Append(F(r.flashStop)).Append(',')
                  .Append(F(r.driftSide)).Append(',')
                  .Append(B(r.flying)).Append(',').Append(F(r.flyYaw)).Append(',')
                  .Append(F(r.flyPitch)).Append(',').Append(F(r.flyBank)).Append(',')
                  .Append(F(r.flightPose)).Append(',')
                  .Append(F(r.cfx)).Append(',').Append(F(r.cfy)).Append(',').Append(F(r.cfz)).Append(',')
                  .Append(F(r.cux)).Append(',').Append(F(r.cuy)).Append(',').Append(F(r.cuz)).Append(',')
                  .Append(F(r.camPitch)).Append(',').Append(F(r.lookLat)).Append(',')
                  .Append(F(r.climbX)).Append(',').Append(F(r.climbY)).Append(',')
                  .Append(F(r.climbZ)).Append(',').Append(F(r.wallOrient)).Append(',')
                  .Append(F(r.cpx)).Append(',').Append(F(r.cpy)).Append(',').Append(F(r.cpz)).Append(',')
                  .Append(F(r.camOut)).Append(',').Append(F(r.camAlong)).Append(',')
                  .Append(F(r.camUp)).Append(',').Append(F(r.camDist)).Append(',')
                  .Append(F(r.lookX)).Append(',').Append(F(r.lookY)).Append(',')
                  .Append(F(r.penPush)).Append(',').Append(r.penCount).Append(',')
                  .Append(F(r.rigYaw)).Append(',').Append(F(r.rigPitch)).Append(',')
                  .Append(r.endReason ?? "").Append(',')
                  .Append(B(r.gunnerFP)).Append(',').Append(r.gunnerView ?? "").Append(',')
                  .Append(r.gunnerWeapon ?? "").Append(',').Append(F(r.aimBlend)).Append(',')
                  .Append(F(r.swapLower)).Append(',').Append(F(r.fightStance)).Append(',')
                  .Append(F(r.gapL)).Append(',').Append(F(r.gapR)).Append(',')
                  .Append(F(r.gripLx)).Append(',').Append(F(r.gripLy)).Append(',').Append(F(r.gripLz)).Append(',')
                  .Append(F(r.gripRx)).Append(',').Append(F(r.gripRy)).Append(',').Append(F(r.gripRz)).Append(',')
                  .Append(F(r.wristLx)).Append(',').Append(F(r.wristLy)).Append(',').Append(F(r.wristLz)).Append(',')
                  .Append(F(r.wristRx)).Append(',').Append(F(r.wristRy)).Append(',').Append(F(r.wristRz)).Append(',')
                  .Append(F(r.shoulderLx)).Append(',').Append(F(r.shoulderLy)).Append(',').Append(F(r.shoulderLz)).Append(',')
                  .Append(F(r.shoulderRx)).Append(',').Append(F(r.shoulderRy)).Append(',').Append(F(r.shoulderRz)).Append(',')
                  .Append(F(r.maxReach)).Append(',').Append(F(r.reachL)).Append(',').Append(F(r.reachR)).Append(',')
                  .Append(F(r.gunRootX)).Append(',').Append(F(r.gunRootY)).Append(',').Append(F(r.gunRootZ)).Append(',')
                  .Append(F(r.gunRootPitch)).Append(',').Append(F(r.gunRootYaw)).Append(',').Append(F(r.gunRootRoll)).Append('\n');
            }

            // The first choice is a WallRunLogs folder under the process working directory.
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "WallRunLogs");
            string path;
            try
            {
                Directory.CreateDirectory(dir);
                // The file name is built from the local time in hours, minutes and seconds.
                path = Path.Combine(dir, "wallrun_" + DateTime.Now.ToString("HHmmss") + ".csv");
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception e)
            {
                // Any failure in creating or writing the first path retries once in
                // persistentDataPath. An error there propagates out of Update.
                dir = Application.persistentDataPath;
                path = Path.Combine(dir, "wallrun_" + DateTime.Now.ToString("HHmmss") + ".csv");
                File.WriteAllText(path, sb.ToString());
                Debug.LogWarning("[SWING] TELEMETRY fell back to persistentDataPath: " + e.Message);
            }

            // Logs the row count together with whichever path was actually written.
            Debug.Log("[SWING] TELEMETRY WROTE " + _count + " rows -> " + path);
        }
    }
}
