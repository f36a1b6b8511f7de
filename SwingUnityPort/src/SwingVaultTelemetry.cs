using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Disposable flight recorder for one thing: the vault feeling wrong in places the videos say it
    /// should feel right (an overstide, then the chest floating up to the bar, then a yank up onto it).
    ///
    /// It captures the EXACT numbers the arc is driven by — the root, the arc progress and inside it the
    /// 0..1 `ArcContactBell` (which is what makes a foot actually plant, then push off), the limb offsets,
    /// the hand's own contact blend — plus the ACTUAL ankle bone positions and the world hand position
    /// the gate drives, per physics step.
    /// So the CSV answers "which channel misbehaved and when", not "it looks off".
    ///
    /// Off the critical path: it is one small row per FixedUpdate in a pre-allocated ring (a couple of
    /// minutes of history), it allocates nothing while rolling, and it writes only when asked:
    /// `K` (or `F8`) — dump the ring to VaultLogs/vault_HHmmss.csv (and a summary table to the console)
    /// `J`  — clear the ring, so the next dump is just the attempt you are about to make
    /// </summary>
    public sealed class SwingVaultTelemetry : MonoBehaviour
    {
        public KeyCode dumpKey = KeyCode.K;
        public KeyCode dumpKeyAlt = KeyCode.F8;
        public KeyCode clearKey = KeyCode.J;

        /// Ring length — a vault is ~3s, so this keeps several attempts and a stop or two around it.
        public float historySeconds = 120f;

        struct Row
        {
            public float t, dt;
            public string phase;          // arc phase / "run" / "after"
            public string obstacle;
            public string style;          // VaultStyle the obstacle computed for THIS attempt
            public int combo;
            public float obstH, entrySpeed;
            public float arcSpeed, progress, elapsed, planned;
            public float speed, rootY;
            public float pitch, roll;      // torso lean baked into the transform during the arc
            public bool grounded, rolling;
            public float bell, reach, lift, swing;     // the pose signal for the three limbs
            public float handL, handR;                 // 0..1 per-hand holds the motor publishes (0 = let go)
            public float handErrL, handErrR;           // how far the world hand the gate drives is from the bone
            public float rollBlend;
            public float ankleLUp, ankleRUp;           // ACTUAL ankle bone − root, metres
            public float ankleLFwd, ankleRFwd;         // ACTUAL ankle bone fwd of root along travel
            public float kneeLUp, kneeRUp;             // knee bone − root — the thigh cone, metres above the root
            public float kneeBendL, kneeBendR;         // knee-joint angle, hip–knee–ankle — 180 is locked straight
            public float thighL, thighR;               // hip→knee bone, in deg, from straight DOWN — how far toward +Z it is bowed
            public float torsoPitch;                   // torso lean off world up — the baked tuck leans the body INTO +Z, this is it in deg
            public bool rt, jumpHeld, jumpPressed;
            public float stick, rtHeldFor;
            public float toeYawL, toeYawR;             // toe bone's aim off straight-forward, deg — yaw in the rig's own frame
            public float climbT, stepLead, vy;         // climb progress 0..1; stride-lead (metres) learnt from the last stumble, planted ~0.7; root.y rate-of-change
            public string trace;                       // the motor's latest free-run trace line when it is new this frame, "" otherwise — lets a play-session log be split per attempt
        }

        Row[] _buf;
        int _head, _count;
        SwingPlayerMotor _motor;
        SwingProceduralRig _rig;
        SwingInput _input;
        float _tail;

        /// <summary>
        /// This runs once after the first scene loads, adds the recorder beside the first motor it
        /// finds, and skips the motor if one is already attached. Motors spawned later get none.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            SwingPlayerMotor motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor == null)
                return;
            if (motor.GetComponent<SwingVaultTelemetry>() != null)
                return;
            motor.gameObject.AddComponent<SwingVaultTelemetry>();
        }

        void Awake()
        {
            // Ring size is history divided by the fixed step, with a floor of 64 rows. The 0.001
            // guard keeps a zero fixedDeltaTime from dividing by zero. Example: 120 s at 0.02 s
            // gives 6000 rows.
            int samples = Mathf.Max(64, Mathf.CeilToInt(historySeconds / Mathf.Max(0.001f, Time.fixedDeltaTime)));
            _buf = new Row[samples];
        }

        /// <summary>
        /// References are looked up lazily each step until found. The rig and input are optional,
        /// and only a missing motor skips the step.
        /// </summary>
        bool Resolve()
        {
            if (_motor == null)
                _motor = GetComponent<SwingPlayerMotor>();
            if (_rig == null && _motor != null)
                _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (_input == null && _motor != null)
                _input = _motor.GetComponent<SwingInput>();
            return _motor != null;
        }

        // How long RT has been held CONTINUOUSLY — the one number the "it said ready but ignored me"
        // map needs: a log with "rt=0" on the ready frames says NOTHING about whether the run was
        // already moving. This does.
        float _rtSince = -1f;

        void FixedUpdate()
        {
            if (!Resolve())
                return;

            bool rt = _input != null && _input.FreeRunHeld;
            // _rtSince holds the time RT went down and goes back to -1 the moment it is released.
            // rtHeldFor is -1 whenever RT is not held.
            if (rt && _rtSince < 0f)
                _rtSince = Time.time;
            else if (!rt)
                _rtSince = -1f;

            // A little tail after the arc ends, so a hand-off shows what the body did for a beat behind.
            bool live = _motor.Vaulting || _motor.Rolling;
            bool record = live || rt;
            // The tail is refilled to 1.5 s on every live or RT frame and only drains once both
            // stop. So each stretch of activity ends with about 1.5 s of "after" rows, then
            // recording stops until the next vault, roll or RT hold.
            if (live || rt)
                _tail = 1.5f;
            else
                _tail -= Time.fixedDeltaTime;
            if (!record && _tail <= 0f)
                return;

            Transform bone = _motor.transform;
            Vector3 root = bone.position;
            Vector3 travel = _motor.ArcTravel;
            travel.y = 0f;
            // If ArcTravel is nearly flat or zero, the horizontal velocity is used instead. If
            // that is also near zero, world forward is used, so travel is always a unit vector for
            // the forward projections below.
            if (travel.sqrMagnitude < 0.0001f)
            {
                Vector3 v = _motor.Velocity;
                travel = new Vector3(v.x, 0f, v.z);
            }
            travel = travel.sqrMagnitude > 0.0001f ? travel.normalized : Vector3.forward;

            Row row = new Row
            {
                t = Time.time,
                dt = Time.fixedDeltaTime,
                phase = live ? (_motor.Rolling ? "roll" : _motor.ArcPhase) : (rt ? "run" : "after"),
                obstacle = _motor.ArcObstacle,
                style = _motor.CurrentVaultStyle.ToString(),
                combo = _motor.VaultCombo,
                obstH = _motor.ArcObstacleHeight,
                entrySpeed = _motor.ArcEntrySpeed,
                arcSpeed = _motor.ArcSpeed,
                progress = _motor.ArcProgress,
                elapsed = _motor.ArcElapsed,
                planned = _motor.ArcPlannedDuration,
                speed = _motor.HorizontalSpeed,
                rootY = root.y,
                grounded = _motor.Grounded,
                rolling = _motor.Rolling,
                pitch = _motor.ArcPitchDegrees,
                roll = _motor.ArcRollDegrees,
                bell = _motor.ArcContactBell,
                reach = _motor.ArcExitReach,
                lift = _motor.ArcLegLift,
                swing = _motor.ArcLegSwingSide,
                handL = _motor.ArcHandBlendFor(true),
                handR = _motor.ArcHandBlendFor(false),
                rollBlend = _motor.RollBlend,
                handErrL = float.NaN,
                handErrR = float.NaN,
                ankleLUp = float.NaN,
                ankleRUp = float.NaN,
                ankleLFwd = float.NaN,
                ankleRFwd = float.NaN,
                kneeLUp = float.NaN,
                kneeRUp = float.NaN,
                kneeBendL = float.NaN,
                kneeBendR = float.NaN,
                thighL = float.NaN,
                thighR = float.NaN,
                torsoPitch = float.NaN,
                rt = rt,
                jumpHeld = _input != null && _input.JumpHeld,
                jumpPressed = _input != null && _input.JumpPressed,
                stick = _input != null ? _input.Move.magnitude : 0f,
                rtHeldFor = _rtSince >= 0f ? Time.time - _rtSince : -1f,
                toeYawL = float.NaN,
                toeYawR = float.NaN,
                climbT = _motor.ArcClimbT,
                stepLead = _motor.ArcStepLead,
                vy = _motor.Velocity.y,
                trace = _motor.LastFreeRunTraceAt > _lastTraceAt
                    ? _motor.LastFreeRunTrace
                    : ""
            };

            if (_rig != null)
            {
                if (_rig.BoneAnkleL)
                {
                    row.ankleLUp = _rig.BoneAnkleL.position.y - root.y;
                    row.ankleLFwd = Vector3.Dot(_rig.BoneAnkleL.position - root, travel);
                }
                if (_rig.BoneAnkleR)
                {
                    row.ankleRUp = _rig.BoneAnkleR.position.y - root.y;
                    row.ankleRFwd = Vector3.Dot(_rig.BoneAnkleR.position - root, travel);
                }
                if (_rig.BoneAnkleL)
                {
                    // Toe yaw is taken in the rig's local frame. Atan2(x, z) gives 0 for straight
                    // ahead and positive values toward local +X.
                    Vector3 tf = _rig.transform.InverseTransformDirection(_rig.BoneAnkleL.forward);
                    row.toeYawL = Mathf.Atan2(tf.x, tf.z) * Mathf.Rad2Deg;
                }
                if (_rig.BoneAnkleR)
                {
                    Vector3 tf = _rig.transform.InverseTransformDirection(_rig.BoneAnkleR.forward);
                    row.toeYawR = Mathf.Atan2(tf.x, tf.z) * Mathf.Rad2Deg;
                }
                if (_rig.BoneKneeL)
                    row.kneeLUp = _rig.BoneKneeL.position.y - root.y;
                if (_rig.BoneKneeR)
                    row.kneeRUp = _rig.BoneKneeR.position.y - root.y;
                // The thigh cone angle is measured against the rig's OWN axis (-BoneRoot.up),
                // not against world Vector3.down.
                Vector3 coneUp = _rig.BoneRoot ? -_rig.BoneRoot.up : Vector3.down;
                if (_rig.BoneHipL && _rig.BoneKneeL && _rig.BoneAnkleL)
                {
                    row.kneeBendL = Vector3.Angle(_rig.BoneHipL.position - _rig.BoneKneeL.position,
                        _rig.BoneAnkleL.position - _rig.BoneKneeL.position);
                    row.thighL = Vector3.Angle(coneUp, _rig.BoneKneeL.position - _rig.BoneHipL.position);
                }
                if (_rig.BoneHipR && _rig.BoneKneeR && _rig.BoneAnkleR)
                {
                    row.kneeBendR = Vector3.Angle(_rig.BoneHipR.position - _rig.BoneKneeR.position,
                        _rig.BoneAnkleR.position - _rig.BoneKneeR.position);
                    row.thighR = Vector3.Angle(coneUp, _rig.BoneKneeR.position - _rig.BoneHipR.position);
                }
                // This is the angle of the rig root's up axis off world up, from 0 to 180 degrees,
                // and it carries no sign.
                if (_rig.BoneRoot)
                    row.torsoPitch = Vector3.Angle(Vector3.up, _rig.BoneRoot.up);
                if (_motor.Vaulting)
                {
                    // Hand error is only measured while vaulting and while that hand's hold blend
                    // is above 0.001. A released hand stays NaN instead of reporting a meaningless
                    // distance.
                    if (_rig.BoneWristL && row.handL > 0.001f)
                        row.handErrL = Vector3.Distance(_rig.BoneWristL.position, _motor.ArcHandWorld(true));
                    if (_rig.BoneWristR && row.handR > 0.001f)
                        row.handErrR = Vector3.Distance(_rig.BoneWristR.position, _motor.ArcHandWorld(false));
                }
            }
            // The stamp is updated after the row is built, so a trace line lands in exactly one
            // row, the first frame its timestamp is newer.
            _lastTraceAt = _motor.LastFreeRunTraceAt;

            _buf[_head] = row;
            // Once full, the newest row overwrites the oldest. _count stays capped at the length,
            // so Dump reads at most one full ring.
            _head = (_head + 1) % _buf.Length;
            if (_count < _buf.Length)
                _count++;
        }

        void Update()
        {
            // Dump takes priority. If dump and clear are pressed on the same frame, the ring is
            // dumped and not cleared.
            if (Input.GetKeyDown(dumpKey) || Input.GetKeyDown(dumpKeyAlt))
                Dump();
            else if (Input.GetKeyDown(clearKey))
            {
                // Clearing only resets the indices; old rows stay in the array but are
                // unreachable, because Dump reads just _count rows back from _head.
                _head = 0;
                _count = 0;
                Debug.Log("[SWING] VAULT TELEMETRY cleared.");
            }
        }

        static string F(float f)
        {
            // Invariant culture keeps the decimal point a '.', so values never collide with the
            // comma separator in any locale.
            return float.IsNaN(f) ? "" : f.ToString("0.####", CultureInfo.InvariantCulture);
        }

        void Dump()
        {
            if (_count == 0)
            {
                Debug.Log("[SWING] VAULT TELEMETRY: nothing recorded yet — vault something, then K.");
                return;
            }

            StringBuilder csv = new StringBuilder();
            csv.Append("t,dt,phase,obstacle,obstH,style,combo,entrySpeed,arcSpeed,progress,elapsed,planned,speed,rootY,grounded,rolling,")
                .Append("pitch,roll,bell,reach,lift,swing,handL,handR,handErrL,handErrR,rollBlend,")
                .Append("ankleLUp,ankleRUp,ankleLFwd,ankleRFwd,kneeLUp,kneeRUp,")
                .Append("kneeBendL,kneeBendR,thighL,thighR,torsoPitch,rt,jumpHeld,jumpPressed,stick,rtHeldFor,toeYawL,toeYawR,climbT,stepLead,vy,trace\n");

            // Per-attempt summary: the peak the body actually reached vs the peaks the pose asks for,
            // and the tightest a tucking hand got to its hold. Consecutive arc rows are one attempt;
            // the first non-arc row after them closes it.
            float peakBellT = 0f, peakBell = 0f, peakAnkleUp = 0f, peakAnkleT = 0f;
            float tightHand = float.NaN, minKneeBend = 180f, thighAtS = 0f;
            string obst = null, styles = "";
            int combos = 0;
            float t0 = 0f, obstH = 0f, ent = 0f, wantDur = 0f, rtHeld = -1f;
            StringBuilder summary = new StringBuilder();
            summary.Append(
                "[SWING] VAULT TELEMETRY summary (ankle heights are the HIGHER foot, metres above the root; the tuck asks ~0.56, the side-swing ~0.64)\n");

            // The oldest row sits _count slots behind _head. Adding _buf.Length keeps the modulo
            // non-negative. Example: length 6000, head 10, count 6000 gives a start of 10.
            int start = (_head - _count + _buf.Length) % _buf.Length;
            for (int i = 0; i < _count; i++)
            {
                Row r = _buf[(start + i) % _buf.Length];
                csv.Append(F(r.t)).Append(',').Append(F(r.dt)).Append(',').Append(r.phase).Append(',')
                    .Append(r.obstacle).Append(',').Append(F(r.obstH)).Append(',')
                    .Append(r.style).Append(',').Append(r.combo).Append(',')
                    .Append(F(r.entrySpeed)).Append(',').Append(F(r.arcSpeed)).Append(',')
                    .Append(F(r.progress)).Append(',').Append(F(r.elapsed)).Append(',').Append(F(r.planned)).Append(',')
                    .Append(F(r.speed)).Append(',').Append(F(r.rootY)).Append(',')
                    .Append(r.grounded ? 1 : 0).Append(',').Append(r.rolling ? 1 : 0).Append(',')
                    .Append(F(r.pitch)).Append(',').Append(F(r.roll)).Append(',')
                    .Append(F(r.bell)).Append(',').Append(F(r.reach)).Append(',')
                    .Append(F(r.lift)).Append(',').Append(F(r.swing)).Append(',')
                    .Append(F(r.handL)).Append(',').Append(F(r.handR)).Append(',')
                    .Append(F(r.handErrL)).Append(',').Append(F(r.handErrR)).Append(',').Append(F(r.rollBlend)).Append(',')
                    .Append(F(r.ankleLUp)).Append(',').Append(F(r.ankleRUp)).Append(',')
                    .Append(F(r.ankleLFwd)).Append(',').Append(F(r.ankleRFwd)).Append(',')
                    .Append(F(r.kneeLUp)).Append(',').Append(F(r.kneeRUp)).Append(',')
                    .Append(F(r.kneeBendL)).Append(',').Append(F(r.kneeBendR)).Append(',')
                    .Append(F(r.thighL)).Append(',').Append(F(r.thighR)).Append(',')
                    .Append(F(r.torsoPitch)).Append(',')
                    .Append(r.rt ? 1 : 0).Append(',').Append(r.jumpHeld ? 1 : 0)
                    .Append(',').Append(r.jumpPressed ? 1 : 0).Append(',').Append(F(r.stick)).Append(',').Append(F(r.rtHeldFor)).Append(',').Append(F(r.toeYawL)).Append(',').Append(F(r.toeYawR)).Append(',').Append(F(r.climbT)).Append(',').Append(F(r.stepLead)).Append(',').Append(F(r.vy)).Append(',')
                    .Append('"').Append((r.trace ?? "").Replace('"', '\'').Replace(',', ';')).Append('"')
                    .Append('\n');

                // An arc row is any phase other than "run", "after", "roll" or empty, so whatever
                // ArcPhase reports during a vault counts as arc. A roll row therefore closes an
                // attempt just like "after" does.
                bool inArc = r.phase != "after" && r.phase != "run" && r.phase != "roll" && r.phase != "";
                // The higher foot is taken, and a missing ankle counts as 0 m above the root. A
                // rig without ankles therefore reports 0 peaks rather than NaN.
                float footUp = Mathf.Max(float.IsNaN(r.ankleLUp) ? 0f : r.ankleLUp,
                    float.IsNaN(r.ankleRUp) ? 0f : r.ankleRUp);
                // The first arc row after a gap opens an attempt and resets every peak. This is
                // why consecutive arc rows, even across different obstacles, fold into one summary
                // line.
                if (inArc && obst == null)
                {
                    obst = r.obstacle;
                    t0 = r.t;
                    peakBell = 0f; peakBellT = 0f;
                    peakAnkleUp = 0f; peakAnkleT = 0f;
                    tightHand = float.NaN; minKneeBend = 180f; thighAtS = 0f;
                    obstH = r.obstH; ent = r.entrySpeed; wantDur = r.planned; rtHeld = r.rtHeldFor;
                    styles = r.style; combos = r.combo;
                }
                if (inArc)
                {
                    if (r.bell > peakBell)
                    {
                        peakBell = r.bell;
                        peakBellT = r.t - t0;
                        // thighAtS records the foot height at the moment the bell peaks, not a
                        // thigh angle. The summary prints it as "ankle then".
                        thighAtS = footUp;
                    }
                    if (footUp > peakAnkleUp)
                    {
                        peakAnkleUp = footUp;
                        peakAnkleT = r.t - t0;
                    }
                    // A missing hand error becomes 9, which the err < 9 test then rejects. So
                    // tightHand stays NaN ("n/a") when no hand was measured in the attempt.
                    float errL = float.IsNaN(r.handErrL) ? 9f : r.handErrL;
                    float errR = float.IsNaN(r.handErrR) ? 9f : r.handErrR;
                    float err = Mathf.Min(errL, errR);
                    if (err < 9f && (float.IsNaN(tightHand) || err < tightHand))
                        tightHand = err;
                    // A missing knee angle counts as 180, which is straight, so it can never lower
                    // the minimum.
                    float kb = Mathf.Min(float.IsNaN(r.kneeBendL) ? 180f : r.kneeBendL,
                        float.IsNaN(r.kneeBendR) ? 180f : r.kneeBendR);
                    if (kb < minKneeBend)
                        minKneeBend = kb;
                }
                else if (obst != null)
                {
                    // The placeholders are out of order on purpose: {12} is the knee angle and
                    // {11} is the preformatted hand string. combos + 1 prints the combo count as
                    // one-based.
                    summary.Append(string.Format(CultureInfo.InvariantCulture,
                        "  {0} ({1:0.00} m) {2} x{3}: in {4:0.0} m/s, planned {5:0.00} s, lasted {6:0.00} s · tuck asked peak at {7:0.00} s, ankle then {8:0.00} m; ankle max {9:0.00} m at {10:0.00} s · tightest knee {12:0} deg · hand-to-hold min {11} · RT had been held {13}\n",
                        obst, obstH, styles, combos + 1, ent, wantDur, r.t - t0, peakBellT,
                        thighAtS, peakAnkleUp, peakAnkleT,
                        float.IsNaN(tightHand) ? "n/a" : tightHand.ToString("0.00", CultureInfo.InvariantCulture) + " m",
                        minKneeBend,
                        rtHeld < 0f ? "NOT AT ALL (auto-vault set?)" : rtHeld.ToString("0.00", CultureInfo.InvariantCulture) + " s"));
                    obst = null;
                }
            }

            string dir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "VaultLogs");
            string path;
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                // The file name uses only the local time of day, so two dumps within the same
                // second overwrite each other.
                path = System.IO.Path.Combine(dir, "vault_" + DateTime.Now.ToString("HHmmss") + ".csv");
                System.IO.File.WriteAllText(path, csv.ToString());
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] VAULT TELEMETRY: could not write — " + e.Message);
                path = "(not written)";
            }

            Debug.Log(summary.ToString() + "  " + _count + " rows -> " + path);
        }

        float _lastTraceAt = -1f;
    }
}
