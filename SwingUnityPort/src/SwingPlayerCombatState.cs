using UnityEngine;

namespace Swing.UnityPort {
[RequireComponent(typeof(Rigidbody))]
public sealed class SwingPlayerCombatState : MonoBehaviour, ISwingMeleeVictim {
    // Sim units are metres × U.
    const float U = 6.76f;
    [Header("src PVP")]
    public float health = 100;
    public float invuln, resetT;
    public const float MaxHealth = 100;
    public const float GrazeCd = 1f;
    public bool guarding;
    public float guardBreak;

    // Own Rigidbody, distinct from the motor's body.
    private Rigidbody _rb;
    private SwingCombat _combat;
    private SwingProceduralRig _rig;
    private SwingPlayerMotor _motor;   // asked to re-anchor after a capsule teleport

    public float knockdownT;
    public float getupT;
    bool _riseCarried;
    Vector3 _riseFrom;

    /// <summary>Time left on the last-hit flash. The HUD reads LastHitT/LastHitKind.</summary>
    public float LastHitT { get; private set; }
    /// <summary>Camera shake amount, decays over time.</summary>
    public float Shake { get; private set; }
    /// <summary>Stun time left.</summary>
    public float StunT { get; private set; }

    /// <summary>Raises the stun to at least the given time.</summary>
    public void Flinch(float v) { StunT = Mathf.Max(StunT, v); }
    public bool AimDisrupted { get; private set; }

    // ===== The ragdoll =====
    // The spawned client rig is the ragdoll (SwingRigRagdoll).
    public SwingRigRagdoll Rag { get; private set; }
    public bool RagActive { get; private set; }        // simulating now
    public bool RagGetup { get; private set; }         // capsule-pinned, rig riding the get-up arc

    /// <summary>Position in sim units.</summary>
    public Vector3 SourcePos => transform.position * U;

    float _grazeCd;

    void Awake() {
        _rb = GetComponent<Rigidbody>();
        _combat = GetComponent<SwingCombat>();
        _rig = GetComponentInChildren<SwingProceduralRig>();
        Rag = new SwingRigRagdoll();
    }

    void Update() {
        float dt = Time.deltaTime;
        if (_grazeCd > 0) _grazeCd -= dt;
        if (_meleeCd > 0) _meleeCd -= dt;
        if (invuln > 0) invuln -= dt;
        if (guardBreak > 0) guardBreak -= dt;

        LastHitT = Mathf.Max(0, LastHitT - dt);
        StunT = Mathf.Max(0, StunT - dt);
        Shake = Mathf.Max(0, Shake - dt * 2.0f);

        StepKnockdown(dt);

        // The respawn countdown runs only while dead, and a zero timer never triggers Revive here.
        if (health <= 0 && resetT > 0) {
            resetT -= dt;
            if (resetT <= 0) Revive();
        }
    }

    /// <summary>Restores full health and clears the invulnerability, respawn and guard-break timers.</summary>
    public void Revive() {
        health = MaxHealth;
        invuln = 0;
        resetT = 0;
        guardBreak = 0;
    }

    /// <summary>
    /// Looked up again if the cached reference is missing or destroyed.
    /// </summary>
    SwingCombat Combat => _combat ? _combat : _combat = GetComponent<SwingCombat>();

    /// <summary>The punch lands at 48% of the swing. A guard before that point reads it.</summary>
    public bool PunchThreat => Combat && Combat.Active && Combat.Progress > 0.10f && Combat.Progress < 0.48f;

    /// <summary>Down for any reason.</summary>
    public bool IsDown => RagActive || knockdownT > 0f || health <= 0f;

    /// <summary>Control is locked while the ragdoll runs, while a stunned get-up runs,
    /// or while the giant tumbles.</summary>
    public bool ControlLocked => RagActive || (RagGetup && StunT > 0f) || SwingApexGiant.Tumbling;

    /// <summary>True when guarding and facing the attacker.</summary>
    public bool Guarding(float nx, float nz) {
        if (!guarding || guardBreak > 0) return false;
        if (IsDown) return false;  // you cannot raise your fists while you're on the pavement.
        Vector3 f = transform.forward;
        // A hit direction (nx, nz) points from attacker to him, so the guard holds only when he
        // faces against it. For example, forward (0,0,1) against a hit (0,0,-1) gives 1 and
        // blocks, while a hit from the side gives 0 and fails the 0.05 margin.
        return f.x * -nx + f.z * -nz > 0.05f;
    }

    float _meleeCd;
    public void TakeMeleeBlow(float fx, float fz, float power, float up, bool heavy) {
        if (!_rb) return;

        if (heavy) SwingPlayerDamage.Hurt(this, 1f, "a heavy blow");
        else       SwingPlayerDamage.Hurt(this, 0.5f, "a punch");

        Vector3 v = _rb.linearVelocity;
        v.x += fx * power / U;
        v.z += fz * power / U;
        if (heavy && _meleeCd <= 0f) {
            // Heavy blows within 0.42 s lift him only once, while the horizontal shove still
            // stacks.
            _meleeCd = 0.42f;  // one pop per combo swing, not one per blow
            v.y = Mathf.Max(v.y, up / U);
        }
        _rb.linearVelocity = v;
        Shake = Mathf.Max(Shake, heavy ? 0.55f : 0.32f);
    }

    /// <summary>The rival's punch or finishing swing.</summary>
    public void TakeRivalBlow(float fx, float fz, bool finishing) {
        if (!_rb) return;
        if (Guarding(fx, fz)) {
            // A guard is a read, not immunity: a small shove lands, and a finisher
            // breaks the guard for a moment.
            Vector3 gv = _rb.linearVelocity;
            gv.x += fx * 7f / U; gv.z += fz * 7f / U;
            _rb.linearVelocity = gv;
            StunT = Mathf.Max(StunT, finishing ? 0.34f : 0.14f);
            Shake = Mathf.Max(Shake, finishing ? 0.34f : 0.18f);
            if (finishing) guardBreak = 0.72f;
            return;
        }
        SwingPlayerDamage.Hurt(this, finishing ? 1.5f : 1f, finishing ? "the rival's finisher" : "the rival's punch");
        // When the giant takes the knock, the blow's knockback ends there. The damage above has
        // already been dealt.
        if (!HoldDown && SwingApexGiant.TakeKnock(fx, fz, finishing ? 32f : 24f,
                finishing ? 14f : 8f)) return;
        if (RagActive) {
            Rag.Shove(fx, fz, 62f, 16f);
            StunT = Mathf.Max(StunT, 0.45f);
            Shake = Mathf.Max(Shake, 0.6f);
            return;
        }
        // A hit during the get-up throws him straight back into the ragdoll with a fresh
        // knockdown.
        if (RagGetup) {
            Rag.Launch(new Vector3(fx * 26f, 12f, fz * 26f), fx, fz, 86f, null);
            RagGetup = false; RagActive = true; getupT = 0;
            knockdownT = 1.1f; StunT = Mathf.Max(StunT, 1.3f);
            Shake = Mathf.Max(Shake, 0.8f);
            return;
        }
        // The velocity is worked in sim units and converted back to metres when written.
        Vector3 velocity = _rb.linearVelocity * U;
        if (finishing) {
            knockdownT = 1.8f; getupT = 0f;
            StunT = 2.45f;
            velocity.x += fx * 32f;
            velocity.z += fz * 32f;
            velocity.y = Mathf.Max(velocity.y, 14f);
            _rb.linearVelocity = velocity / U;
            CaptureRag();
            Rag.Launch(velocity, fx, fz, 104f, null);
            RagActive = true; RagGetup = false;
            Shake = Mathf.Max(Shake, 0.9f);
        } else {
            velocity.x += fx * 24f;
            velocity.z += fz * 24f;
            velocity.y = Mathf.Max(velocity.y, 8f);
            _rb.linearVelocity = velocity / U;
            StunT = Mathf.Max(StunT, 0.85f);
            Shake = Mathf.Max(Shake, 0.55f);
        }
    }

    public bool TakeBullet(float dx, float dz, bool rifle) {
        // This branch turns rounds away from any direction while the guard is up and not broken.
        // Facing is not checked here, unlike in Guarding.
        if (guarding && guardBreak <= 0f && !IsDown) {
            // A guard is a stance, not armor: rounds get turned away.
            Shake = Mathf.Max(Shake, 0.16f);
            if (_rb && !_rb.isKinematic) {
                Vector3 deflected = _rb.linearVelocity;
                deflected.x += dx * 2.5f / U; deflected.z += dz * 2.5f / U;
                _rb.linearVelocity = deflected;
            }
            return true;
        }
        bool blocked = Guarding(dx, dz);
        // Recorded before the damage so that only the killing shot triggers the knockdown. Later
        // shots on a dead body do not re-launch it.
        bool wasAlive = health > 0;
        if (invuln <= 0) {
            health = Mathf.Max(0, health - (rifle ? 9f : 6f) * (blocked ? 0.3f : 1f));
            // Death starts a 4 s respawn countdown, which Update runs down into Revive. Any hit
            // that leaves him alive clears that countdown.
            resetT = health <= 0 ? 4f : 0f;
            LastHitT = 1.15f;
            LastHitKind = blocked ? "ROUND BLOCKED" : "SHOT";
            SwingPlayerDamage.Hurt(this, blocked ? 0.3f : 1f, rifle ? "a rifle round" : "a pistol round");
            if (wasAlive && health <= 0 && !RagActive && !RagGetup)
                Knockdown(dx, dz, 2.2f, 28f, 54f);
        }
        // The whole push is skipped while the graze cooldown runs.
        if (_grazeCd > 0) return false;
        _grazeCd = GrazeCd;
        float push = blocked ? 3f : rifle ? 9f : 7f;
        if (_rb && !_rb.isKinematic) {
            Vector3 v = _rb.linearVelocity;
            v.x += dx * push / U; v.z += dz * push / U;
            _rb.linearVelocity = v;
        }
        AimDisrupted = true;
        StunT = Mathf.Max(StunT, 0.1f);
        Shake = Mathf.Max(Shake, blocked ? 0.14f : 0.3f);
        return false;
    }

    /// <summary>Knocks him down into the ragdoll.</summary>
    public void Knockdown(float dx, float dz, float downTime, float shove, float force) {
        GoDown(dx, dz, downTime, shove, force, null);
    }

    public void Dive(float dx, float dz, float downTime, float shove = 12f, float force = 54f, float up = 0f) { // defaults chosen: a flat fling
        GoDown(dx, dz, downTime, shove, force, up);
    }

    void GoDown(float dx, float dz, float downTime, float shove, float force, float? up) {
        if (RagActive) return;
        // When SwingApexGiant.TakeKnock returns true, it absorbs the knock and he does not go
        // down. Without an explicit lift, the upward part is 0.35 × force, so a force of 54 gives
        // 18.9.
        if (!HoldDown && SwingApexGiant.TakeKnock(dx, dz, shove, up ?? 0.35f * force)) return;
        var web = GetComponent<SwingWebSystem>();
        if (web) { web.Release(web.leftHand); web.Release(web.rightHand); }
        // The hold is capped by FallDownT, so a requested 2.2 s becomes 1.05 s.
        knockdownT = Mathf.Min(downTime, FallDownT);  // the fall-down hold, capped at 1.05
        getupT = 0;
        StunT = Mathf.Max(StunT, 1.15f);
        float lift = up ?? 0f;
        // The lift is the new Y, never added to the old Y.
        Vector3 launch = new Vector3(dx * shove / U, lift / U, dz * shove / U);
        if (_rb && !_rb.isKinematic) _rb.linearVelocity = launch;
        CaptureRag();
        Rag.Launch(new Vector3(dx * shove, lift, dz * shove), dx, dz, force, up);
        RagActive = true; RagGetup = false;
        Shake = Mathf.Max(Shake, 0.9f);
    }

    void CaptureRag() {
        if (_rig) { Rag.Capture(_rig.ReadRagdollJointsSource()); return; }
        // With no rig to read, a standing pose of 15 joints is built from fixed offsets around the
        // capsule position in sim units. The count matches the 15 nodes shifted during a carried
        // rise.
        Vector3[] src = new Vector3[15]; Vector3 root = transform.position * U;
        Vector3[] o = { new Vector3(0, 5.5f,0), new Vector3(0,9.35f,0), new Vector3(0,12.4f,0),
            new Vector3(-2.2f,9.35f,0), new Vector3(-2.4f,7.2f,0), new Vector3(-2.5f,5.1f,0),
            new Vector3(2.2f,9.35f,0), new Vector3(2.4f,7.2f,0), new Vector3(2.5f,5.1f,0),
            new Vector3(-1.1f,5.5f,0), new Vector3(-1.1f,2.9f,0), new Vector3(-1.1f,0.375f,0),
            new Vector3(1.1f,5.5f,0), new Vector3(1.1f,2.9f,0), new Vector3(1.1f,0.375f,0) };
        for (int i = 0; i < src.Length; i++) src[i] = root + o[i];
        Rag.Capture(src);
    }

    void StepKnockdown(float dt) {
        // Limp readings are zeroed outside the ragdoll, so the air-catch checks cannot act on
        // stale values.
        if (!RagActive) { _limpWas = false; LimpClearance = 0; LimpFallSpeed = 0; }
        if (!RagGetup) RiseInAir = false;
        if (!RagActive && !RagGetup) return;

        if (RagActive) {
            _riseCarried = false;
            Rag.Advance(dt);
            var pel = Rag.N[(int)SwingRigRagdoll.K.Pelvis];
            // The ground is probed from just above the pelvis (radius plus 1), so a surface the
            // pelvis rests on is still found.
            float ground = SwingCityBoxes.GroundHeightAt(pel.pos.x, pel.pos.z, pel.pos.y + pel.r + 1f);
            ReadLimp(dt, pel.pos, pel.r, ground);
            knockdownT = Mathf.Max(0, knockdownT - dt);
            StunT = Mathf.Max(StunT, 0.32400003f);
            bool settled = Rag.Grounded && Rag.motion < 0.9f && Rag.RightSelf();
            // The get-up starts only after the knockdown timer has run out and no hold is set. The
            // body must also be nearly still, or the ragdoll must have run for more than 4 s, so a
            // body that never comes to rest still gets up.
            if (knockdownT <= 0f && !settled && !HoldDown && (Rag.motion < 0.3f || Rag.age > 4f)) {
                RagActive = false; RagGetup = true; getupT = GetupDur;
            }
            // The capsule rides the ragdoll pelvis flat on the ground.
            if (_rb) {
                var r = Rag.N[(int)SwingRigRagdoll.K.Pelvis].pos;
                // The capsule is pinned flat to the ground under the pelvis and has its velocity
                // zeroed, so physics does not fight the ragdoll.
                _rb.position = new Vector3(r.x, ground, r.z) / U;
                if (!_rb.isKinematic) _rb.linearVelocity = Vector3.zero;
                // The teleport above moves the capsule, so the motor forgets its safe position.
                if (!_motor) _motor = GetComponent<SwingPlayerMotor>();
                if (_motor) _motor.ForgetSafePosition();
            }
        } else {
            // While the rise is carried, the rig follows the capsule's own step.
            if (_riseCarried) {
                // The capsule's movement since the last frame, in sim units, is added to both pos
                // and prev of every node. This moves the whole rig without adding Verlet velocity.
                Vector3 landed = transform.position * U, step = landed - _riseFrom;
                _riseFrom = landed;
                for (int i = 0; i < 15; i++) {
                    Rag.N[i].pos += step;
                    Rag.N[i].prev += step;
                }
            }
            getupT = Mathf.Max(0, getupT - dt);
            // A get-up that ends while health is at or below zero revives him. This is a second
            // route back besides the respawn countdown.
            if (getupT <= 0f) { RagGetup = false; _riseCarried = false; if (health <= 0) Revive(); }
        }
    }

    public void ClearAimDisruption() => AimDisrupted = false;
    public void AddShake(float amount) => Shake = Mathf.Max(Shake, amount);

    /// <summary>Label of the last hit, shown by the HUD.</summary>
    public string LastHitKind { get; private set; } = "";

    public const float GetupDur = 0.45000002f;
    public const float FallRecoverT = 1.5f;
    public const float FallDownT = 1.05f;

    // While set, the knockdown neither ticks down nor rises on its own.
    public bool HoldDown;

    /// <summary>Releases the hold-down and clears every knockdown state.</summary>
    public void EndKnockdown() {
        HoldDown = false;
        RagActive = false; RagGetup = false; knockdownT = 0f; getupT = 0f; StunT = 0f;
    }

    /// <summary>Ends the ragdoll without waiting: the capsule lands at the pelvis, carries its
    /// velocity and starts the get-up.</summary>
    public void BreakFree() {
        HoldDown = false;
        if (RagActive && _rb) {
            var pel = Rag.N[(int)SwingRigRagdoll.K.Pelvis];
            Vector3 mid = pel.pos;
            // The pelvis velocity is the Verlet difference over the step h, guarded against a zero
            // step. It is clamped to 405.6 sim units, which is 60 m/s after dividing by U.
            Vector3 vel = Vector3.ClampMagnitude((pel.pos - pel.prev) / Mathf.Max(1e-3f, Rag.h), 405.6f) / U;
            float ground = SwingCityBoxes.GroundHeightAt(mid.x, mid.z, mid.y + pel.r + 1f);
            // The capsule lands at the pelvis, but no lower than 5.5 sim units below it (the
            // pelvis height in the standing pose) and never under the ground.
            Vector3 land = new Vector3(mid.x, Mathf.Max(ground, mid.y - 5.5f), mid.z) / U;
            _rb.position = land; transform.position = land;
            if (!_rb.isKinematic) _rb.linearVelocity = vel;
            if (!_motor) _motor = GetComponent<SwingPlayerMotor>();
            if (_motor) _motor.ForgetSafePosition();
            RagActive = false; RagGetup = true; getupT = GetupDur;
            // _riseFrom is kept in sim units, the same as the step computed in StepKnockdown.
            _riseCarried = true; _riseFrom = land * U;
        }
        knockdownT = 0f; StunT = 0f;
    }

    /// <summary>Metres from his hips down to the ground beneath.</summary>
    public float LimpClearance { get; private set; }
    /// <summary>Downward speed of the limp body, m/s.</summary>
    public float LimpFallSpeed { get; private set; }
    public float LimpFor => RagActive ? _limpFor : 0f;
    float _limpFor;
    bool _limpWas;

    /// <summary>He is in the air inside a knockdown — tumbling, not yet on the ground.</summary>
    public bool AirTumble => RagActive && !HoldDown && health > 0
        && !SwingPlayerDamage.Dead
        && !Rag.Grounded && LimpClearance >= FallRecoverT;
    public bool AirCatchReady => AirTumble && _limpFor >= AirKnockBeat && !SwingApexGiant.Tumbling
        && LimpClearance >= Mathf.Max(AirCatchMin, FallRecoverT + LimpFallSpeed / CatchStopMax);
    public const float AirKnockBeat = 1.2f;
    public const float AirCatchMin = 3f;

    /// <summary>The faster he comes down, the further above the surface the knockdown is cut off.</summary>
    const float CatchStopMax = 11f, CatchStopMin = 4f, CatchFeet = 1.5f;
    /// <summary>
    /// The fall speed is divided by the clearance left above FallRecoverT, with at least 0.5 m
    /// used. At 10 m/s and 3.5 m this gives 10 / 2 = 5, inside the 4–11 range.
    /// </summary>
    public float AirCatchK => Mathf.Clamp(LimpFallSpeed / Mathf.Max(0.5f, LimpClearance - FallRecoverT),
        CatchStopMin, CatchStopMax);

    /// <summary>True when the rise was begun in mid-air rather than on the ground.</summary>
    public bool RiseInAir { get; private set; }

    /// <summary>Ends a tumbling knockdown in mid-air once the catch is ready.</summary>
    public bool CatchInAir() {
        if (!AirCatchReady) return false;
        BreakFree();                     // capsule, limbs and velocity together
        // RiseInAir is set only when BreakFree actually started a get-up.
        RiseInAir = RagGetup;
        Debug.Log($"[SWING] knockdown · caught himself in the air after {_limpFor:0.00} s limp, "
            + $"{LimpClearance:0.0} m over the ground, falling {LimpFallSpeed:0.0} m/s");
        return true;
    }

    /// <summary>Ends a tumbling knockdown when he gets back on a line.</summary>
    public bool CatchOnLine() {
        if (!AirTumble) return false;
        BreakFree();
        RiseInAir = RagGetup;
        Debug.Log($"[SWING] knockdown · back on a line after {_limpFor:0.00} s limp, "
            + $"{LimpClearance:0.0} m over the ground, falling {LimpFallSpeed:0.0} m/s");
        return true;
    }

    void ReadLimp(float dt, Vector3 pel, float r, float ground) {
        // The limp timer restarts on the first ragdoll frame after any stretch out of the ragdoll.
        if (!_limpWas) _limpFor = 0f;
        _limpWas = true;
        _limpFor += dt;
        var node = Rag.N[(int)SwingRigRagdoll.K.Pelvis];
        // Clearance is measured from the bottom of the pelvis sphere and converted to metres. It
        // never goes below zero.
        LimpClearance = Mathf.Max(0f, pel.y - r - ground) / U;
        LimpFallSpeed = Mathf.Max(0f, -(node.pos.y - node.prev.y) / Mathf.Max(1e-3f, Rag.h)) / U;
    }
}
}
