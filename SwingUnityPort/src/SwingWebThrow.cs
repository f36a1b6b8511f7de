/*
 * Lets the player fling targets held by combat webs, or vehicles held by the web hands, in an
 * aimed direction. FixedUpdate reads jump and stick input each physics step. A jump first tries to
 * hurl held vehicles; otherwise, in fight stance, it opens a short chord window. Within that
 * window, pulling the stick back yanks the targets to a punch point, and pushing it past the
 * deadzone starts a throw. TryThrow snapshots the held targets, and StepThrow, driven from Update,
 * runs the timed throw: wind-up, launch at LaunchAt, and reset at Dur.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Web throw: flings web-held targets (or held vehicles) in a chosen direction.</summary>
    [DefaultExecutionOrder(-90)]
    public sealed class SwingWebThrow : MonoBehaviour
    {
        /// <summary>
        /// Scale between Unity positions and the units the targets use. Positions are multiplied by
        /// it to compare with target coordinates, and velocities are divided by it before being
        /// applied to the player's Rigidbody.
        /// </summary>
        const float U = 6.76f;
        public const float RagUp = 32f;
        /// <summary>
        /// Throw timeline in seconds of accumulated Update time: impulses fire once _t reaches
        /// LaunchAt (0.17), and all throw state is cleared once _t reaches Dur (0.66).
        /// </summary>
        public const float Dur = 0.66f, LaunchAt = 0.17f, ReleaseAt = 0.36f;
        /// <summary>
        /// Length of the window a jump press opens for the stick to choose a direction. FixedUpdate
        /// clamps it to 0.04–0.3 s.
        /// </summary>
        [Header("LB + A throw chord")] public float throwChordBuffer = 0.16f;
        /// <summary>
        /// Minimum stick or direction length that counts as an aim. FixedUpdate and TryThrow both
        /// clamp it to 0.05–0.35.
        /// </summary>
        public float throwDirectionDeadzone = 0.14f;

        public SwingLockOn lockOn;
        public SwingInput input; public SwingPlayerMotor motor; public SwingPlayerCombatState combat; public Camera view;
        /// <summary>
        /// _mask records which hands held something at throw start: bit 1 for left, bit 2 for
        /// right.
        /// </summary>
        bool _active, _launched; float _t, _dirX, _dirZ; int _mask;
        /// <summary>
        /// These lists hold the deduplicated targets of one throw. The L/R fields below keep the
        /// per-hand snapshot so StepThrow can later clear only the webs that still hold them.
        /// </summary>
        readonly System.Collections.Generic.List<SwingOpponent> _targets = new System.Collections.Generic.List<SwingOpponent>(2);
        readonly System.Collections.Generic.List<SwingRival> _rivalTargets = new System.Collections.Generic.List<SwingRival>(2);
        readonly System.Collections.Generic.List<SwingBystanders.Civ> _civTargets = new System.Collections.Generic.List<SwingBystanders.Civ>(2);
        readonly System.Collections.Generic.List<SwingActor> _actorTargets = new System.Collections.Generic.List<SwingActor>(2);
        SwingOpponent _targetL, _targetR;
        SwingRival _rivalL, _rivalR;
        SwingBystanders.Civ _civL, _civR;
        SwingActor _actorL, _actorR;
        Rigidbody _rb; SwingCombat _combat; SwingWebSystem _webs;

        public static float WebForce => SwingRagConfig.WebForce;
        public bool Active => _active;
        /// <summary>
        /// Linear throw progress, for example _t = 0.33 gives 0.5; it is 0 when idle.
        /// </summary>
        public float Progress => _active ? Mathf.Clamp01(_t / Dur) : 0f;
        /// <summary>Wind-up amount before launch (0..1; 0 once launched).</summary>
        public float Wind => (_active && !_launched) ? Smooth01(_t / Mathf.Max(0.001f, LaunchAt)) : 0f;
        static float Smooth01(float v) { v = Mathf.Clamp01(v); return v * v * (3f - 2f * v); } // smoothstep

        void Awake()
        {
            // Missing references fall back to components on the same GameObject, and the view
            // falls back to the main camera.
            if (!input) input = GetComponent<SwingInput>();
            if (!motor) motor = GetComponent<SwingPlayerMotor>();
            if (!combat) combat = GetComponent<SwingPlayerCombatState>();
            if (!lockOn) lockOn = GetComponent<SwingLockOn>();
            _rb = GetComponent<Rigidbody>();
            if (!view) view = Camera.main;
        }

        bool WebsOff => !SwingAbilityWheel.WebsEnabled;

        /// <summary>Fight stance: fight input held, or lock-on hovering.</summary>
        bool Stance { get {
            if (input == null) return false;
            if (input.FightHeld) return true;
            if (!lockOn) lockOn = GetComponent<SwingLockOn>();
            return lockOn != null && lockOn.InHover;
        } }

        void Update()
        {
            if (WebsOff) return;
            // The throw timeline advances on frame time, while input is read in FixedUpdate.
            StepThrow(Time.deltaTime);
        }

        void FixedUpdate()
        {
            if (input == null || WebsOff) return;
            // During a throw, a jump press in stance is consumed and the motor's jump buffer
            // cleared, so the chord never makes the player jump. No new throw can start until this
            // one finishes.
            if (_active) { if (input.JumpPressed && Stance) { input.ConsumeJumpPressed(); if (motor) motor.ClearJumpBuffer(); } return; }
            // The chord window decays each physics step whether or not a jump is pressed.
            _throwIntent = Mathf.Max(0, _throwIntent - Time.fixedDeltaTime);
            if (!input.JumpPressed && _throwIntent <= 0f) return;
            // Vehicles take priority: if any are hurled, the jump is consumed and the combat-web
            // path is skipped.
            if (input.JumpPressed && TryThrowHeldVehicles()) { input.ConsumeJumpPressed(); if (motor) motor.ClearJumpBuffer(); return; }
            if (input.JumpPressed)
            {
                if (!Stance || !SwingCombatWeb.AnyHeld) return;
                input.ConsumeJumpPressed(); if (motor) motor.ClearJumpBuffer();
                // A jump in stance with something web-held opens the window (0.16 s by default).
                // It never shortens a window that is already open.
                _throwIntent = Mathf.Max(_throwIntent, Mathf.Clamp(throwChordBuffer, 0.04f, 0.3f));
            }
            // Losing stance or every held target closes the window immediately.
            if (_throwIntent <= 0 || !Stance || !SwingCombatWeb.AnyHeld) { _throwIntent = 0; return; }
            // Stick back: yank the held targets to the punch point instead of throwing.
            if (Stance && input.Move.y < -0.5f && PullToPunchPoint()) { _throwIntent = 0; return; }
            // throw along the stick's world direction
            var m = input.Move;
            // With the stick inside the deadzone the window is left open, so a stick push on a
            // later step before it expires still throws.
            if (m.magnitude <= Mathf.Clamp(throwDirectionDeadzone, 0.05f, 0.35f)) return;
            var wish = motor ? motor.WishDirectionFor(m) : Vector3.zero;
            // The window closes only when a throw actually starts; a refused throw leaves it to
            // expire.
            if (TryThrow(wish.x, wish.z)) _throwIntent = 0;
        }

        /// <summary>Yanks every web-held target to the punch point just ahead of the player.</summary>
        public bool PullToPunchPoint()
        {
            var tL = SwingCombatWeb.TargetL; var tR = SwingCombatWeb.TargetR;
            var rL = SwingCombatWeb.RivalL; var rR = SwingCombatWeb.RivalR;
            var cL = SwingCombatWeb.CivL; var cR = SwingCombatWeb.CivR;
            var aL = SwingCombatWeb.ActorL; var aR = SwingCombatWeb.ActorR;
            // Returns false, leaving the webs untouched, when no hand holds anything or there is
            // no motor.
            if (tL == null && tR == null && rL == null && rR == null && cL == null && cR == null && aL == null && aR == null) return false;
            if (!motor) return false;
            float r = motor.FacingYaw * Mathf.Deg2Rad;
            float fwdX = Mathf.Sin(r), fwdZ = Mathf.Cos(r);
            // punch point: ahead of the player at chest height
            Vector3 fc = motor.transform.position * U;
            // The anchor sits 5 units along the facing yaw and 6.5 units up from the scaled player
            // position.
            Vector3 anchor = new Vector3(fc.x + fwdX * 5f, fc.y + 6.5f, fc.z + fwdZ * 5f);
            // impulse spread over the damped step series (0.992 per step), plus the gravity drop over those steps
            int patt = Mathf.RoundToInt(16.8f);
            float gravity = 90f, stepSq = 1f / 3600f;
            float series = (1f - Mathf.Pow(0.992f, patt)) / 0.008000016f;
            float drop = gravity * stepSq * patt * (patt - 1) * 0.5f;
            float inv = 1f / series;
            bool did = false;
            for (int s = 0; s < 2; s++)
            {
                // A target held by both hands is pulled only once; the same skip appears in each
                // loop below.
                var t = s == 0 ? tL : tR; if (t == null) continue; if (s == 1 && t == tL) continue;
                t.state = "ragdoll"; t.aiMode = "down"; t.ragT = 0f; t.settleT = 0f;
                t.attackT = 0f; t.attackHit = false; t.cd = 0.15f;
                Vector3 ch = t.N[1].pos;
                float dx = anchor.x - ch.x, dy = anchor.y - ch.y, dz = anchor.z - ch.z;
                float px = dx * inv, py = (dy + drop) * inv, pz = dz * inv;
                // Setting prev behind pos gives each of the 16 nodes an implied per-step velocity
                // of p scaled by its lm. Vertical uses lm capped at 1. For example, dx = 16 gives
                // px ≈ 1.0.
                for (int k = 0; k < 16; k++) { var n = t.N[k]; float lm = n.lm;
                    n.prev = n.pos - new Vector3(px * lm, py * Mathf.Min(1f, lm), pz * lm); }
                did = true;
            }
            for (int b = 0; b < 2; b++)
            {
                var rp = b == 0 ? rL : rR; if (rp == null) continue; if (b == 1 && rp == rL) continue;
                float dx = anchor.x - rp.pos.x, dz = anchor.z - rp.pos.z;
                // When the rival stands on the anchor, dist becomes 1 so the direction divide
                // stays finite.
                float dist = Mathf.Sqrt(dx * dx + dz * dz); if (dist < 1e-4f) dist = 1f;
                rp.vel = new Vector3(dx * 4f, 14f, dz * 4f); rp.grounded = false; rp.mode = "";
                rp.GoRagdoll(dx / dist, dz / dist, 118f, 1.8f, 42f);
                did = true;
            }
            for (int c = 0; c < 2; c++)
            {
                var cv = c == 0 ? cL : cR; if (cv == null) continue; if (c == 1 && cv == cL) continue;
                float dx = anchor.x - cv.pos.x, dz = anchor.z - cv.pos.z;
                // A coincident civilian gets the player's forward as its direction instead of a
                // near-zero vector.
                float dist = Mathf.Sqrt(dx * dx + dz * dz); if (dist < 1e-4f) { dist = 1f; dx = fwdX; dz = fwdZ; }
                var rig = SwingBystanders.EnsureRagdoll(cv, true);
                cv.state = "ragdoll"; cv.downT = 1.1f; cv.wasHeld = false;
                cv.pullVX = 0; cv.pullVZ = 0; cv.moveSpeed = 0; cv.panicT = Mathf.Max(cv.panicT, 4.5f);
                cv.facing = Mathf.Atan2(dx / dist, dz / dist);
                // Launch speed is 3.4 times the horizontal distance, capped at 210; for example,
                // 50 units away gives 170.
                if (rig != null) rig.Launch(new Vector3(dx * 3.4f, 0f, dz * 3.4f), dx / dist, dz / dist,
                    Mathf.Min(dist * 3.4f, 210f), SwingRagConfig.Up);
                // When SwingNet.Following, the same hit is also sent through SwingNet.CivHitAsk,
                // but only for ids 0–239. netOwnT is set to 1.6 beforehand.
                if (SwingNet.Following && cv.id >= 0 && cv.id < 240)
                { cv.netOwnT = 1.6f; SwingNet.CivHitAsk(cv.id, dx / dist, dz / dist, Mathf.Min(dist * 3.4f, 210f), SwingRagConfig.Up, false, false, -1, false); }
                did = true;
            }
            for (int a = 0; a < 2; a++)
            {
                var actor = a == 0 ? aL : aR; if (actor == null) continue; if (a == 1 && actor == aL) continue;
                Vector3 feet = actor.Feet * U;
                float dx = anchor.x - feet.x, dz = anchor.z - feet.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz); if (dist < 1e-4f) { dist = 1f; dx = fwdX; dz = fwdZ; }
                // Only actors whose Struck returns true count toward success.
                if (actor.Struck(dx / dist, dz / dist, Mathf.Min(dist * 3.4f, 210f), SwingRagConfig.Up, false, actor.Body, "yanked in on a web",
                    0f, new Vector3(dx * 3.4f, 0f, dz * 3.4f), true))
                    did = true;
            }
            if (!did) return false;
            // Both hands are cleared only after at least one target was pulled.
            SwingCombatWeb.ClearHand(true); SwingCombatWeb.ClearHand(false);
            if (_combat == null) _combat = motor.GetComponent<SwingCombat>();
            if (_combat != null) _combat.RaiseShake(0.28f);
            SwingImpactFlash.FireForShake(0.28f);
            return true;
        }

        /// <summary>Jump while a web holds a vehicle: hurls the held vehicles along the aim direction.</summary>
        float _throwIntent;
        public bool TryThrowHeldVehicles()
        {
            // The web system is taken from the motor's GameObject and cached.
            if (_webs == null) _webs = motor ? motor.GetComponent<SwingWebSystem>() : null;
            if (_webs == null) return false;
            if (!view) view = Camera.main;
            if (!view) return false;
            var hands = new[]{_webs.leftHand,_webs.rightHand};
            int held = 0;
            // A hand counts only if its car attachment is valid and the web is attached or still
            // flying.
            for (int h = 0; h < 2; h++) if (hands[h].carAttach != null && hands[h].carAttach.Valid
                    && (hands[h].attached || hands[h].flying)) held++;
            if (held == 0) return false;
            // snapBoth is true when both hands hold the same non-null car; it is passed to
            // HurlOnJump.
            var snapBoth = held > 1 && hands[0].carAttach != null && hands[1].carAttach != null
                && ReferenceEquals(hands[0].carAttach.car,hands[1].carAttach.car) && hands[0].carAttach.car != null;
            // Camera forward is flattened and normalised. A camera looking straight down falls
            // back to a divisor of 1.
            Vector3 e=view.transform.forward; float el=Mathf.Sqrt(e.x*e.x+e.z*e.z); if(el<1e-6f) el=1; float ex=e.x/el,ez=e.z/el;
            // With no stick input the aim is flat camera forward. Stick x turns it sideways: for
            // example (1,0) gives (ez, -ex), which is perpendicular to forward.
            var stick=input.RightStickRaw; float fx=ex, fz=ez;       // aim: camera forward, turned by the right stick
            if(stick.sqrMagnitude>0f){ fx=ez*stick.x+ex*stick.y; fz=-ex*stick.x+ez*stick.y; }
            float fl=Mathf.Sqrt(fx*fx+fz*fz);
            // If the turned vector nearly vanishes (a tiny nonzero stick reading), the aim falls
            // back to the motor's facing yaw, or to +Z without a motor.
            if(fl<1e-6f){ float r=motor? motor.FacingYaw*Mathf.Deg2Rad:0f; fx=Mathf.Sin(r); fz=Mathf.Cos(r); fl=1f; }
            fx/=fl; fz/=fl;
            // Only the camera's vertical look sets the throw pitch, clamped to −0.18–0.8.
            float pitchY = Mathf.Clamp(e.y, -0.18f, 0.8f);
            // each vehicle is hurled once, even when both hands hold it
            var manifest=new System.Collections.Generic.List<object>(2);
            bool did=false;
            for(int h=0;h<2;h++)
            {
                var r=hands[h].carAttach;
                if(r==null||!r.Valid||(!hands[h].attached&&!hands[h].flying)) continue;
                // Keying by the attachment's Key keeps a car held by both hands from being hurled
                // twice.
                var key=r.Key; if(manifest.Contains(key)) continue; manifest.Add(key);
                float launchW; Vector3 impulse;
                if(SwingVehicleGrab.HurlOnJump(r,fx,fz,pitchY,snapBoth,out launchW,out impulse))
                {
                    // recoil on the thrower
                    if(_rb) _rb.linearVelocity-=impulse*(launchW*0.1f/U);
                    did=true;
                }
            }
            if(!did) return false;
            var combat=motor? motor.GetComponent<SwingPlayerCombatState>():null;
            if(combat!=null) combat.Flinch(0.22f);
            // Every hand with a car attachment is cleared and released, including one that was
            // skipped above.
            for(int h=0;h<2;h++)
            {
                if(hands[h].carAttach!=null){ hands[h].carAttach=null; _webs.Release(hands[h]); }
            }
            if(_combat==null&&motor) _combat=motor.GetComponent<SwingCombat>();
            if(_combat!=null) _combat.RaiseShake(0.95f);
            SwingImpactFlash.FireForShake(0.95f);
            return true;
        }

        /// <summary>Starts a throw of all web-held targets in the given direction.</summary>
        public bool TryThrow(float dirX, float dirZ)
        {
            float mag = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
            // A throw already in progress rejects new ones, and so does a direction shorter than
            // the clamped deadzone.
            if (mag < Mathf.Clamp(throwDirectionDeadzone, 0.05f, 0.35f) || _active) return false;
            _targets.Clear(); _rivalTargets.Clear(); _civTargets.Clear(); _actorTargets.Clear(); _mask = 0;
            _targetL = SwingCombatWeb.TargetL; _targetR = SwingCombatWeb.TargetR;
            _rivalL = SwingCombatWeb.RivalL; _rivalR = SwingCombatWeb.RivalR;
            if (_targetL != null) { _targets.Add(_targetL); _mask |= 1; }
            // When both hands hold the same target, it is added once but both mask bits are still
            // set.
            if (_targetR != null) { if (_targetR != _targetL) _targets.Add(_targetR); _mask |= 2; }
            if (_rivalL != null) { _rivalTargets.Add(_rivalL); _mask |= 1; }
            if (_rivalR != null) { if (_rivalR != _rivalL) _rivalTargets.Add(_rivalR); _mask |= 2; }
            _civL = SwingCombatWeb.CivL; _civR = SwingCombatWeb.CivR;
            if (_civL != null) { _civTargets.Add(_civL); _mask |= 1; }
            if (_civR != null) { if (_civR != _civL) _civTargets.Add(_civR); _mask |= 2; }
            _actorL = SwingCombatWeb.ActorL; _actorR = SwingCombatWeb.ActorR;
            if (_actorL != null) { _actorTargets.Add(_actorL); _mask |= 1; }
            if (_actorR != null) { if (_actorR != _actorL) _actorTargets.Add(_actorR); _mask |= 2; }
            // Nothing held means no throw starts and _active stays false.
            if (_targets.Count == 0 && _rivalTargets.Count == 0 && _civTargets.Count == 0 && _actorTargets.Count == 0) return false;
            float nx = dirX / mag, nz = dirZ / mag;
            float camAngle = transform.eulerAngles.y * Mathf.Deg2Rad;
            // outX/outZ is the reverse of this object's yaw. A direction within about 50° of it
            // (dot > 0.64) snaps to exactly that reverse direction.
            float outX = -Mathf.Sin(camAngle), outZ = -Mathf.Cos(camAngle);
            if (nx * outX + nz * outZ > 0.64f) { nx = outX; nz = outZ; }
            _active = true; _launched = false; _t = 0f; _dirX = nx; _dirZ = nz;
            // Stagger timers are reset on opponents and rivals at the start of the wind-up.
            for (int i = 0; i < _targets.Count; i++) _targets[i].staggerT = 0f;
            for (int i = 0; i < _rivalTargets.Count; i++) _rivalTargets[i].staggerT = 0f;
            return true;
        }

        void StepThrow(float dt)
        {
            if (!_active) return;
            _t += dt;
            if (!_launched && _t >= LaunchAt)
            {
                _launched = true;
                // The fling uses 1.85 times WebForce; Max(92, 96) makes the upward component 96.
                float force = WebForce * 1.85f, up = Mathf.Max(92f, 96f); // +85% fling strength
                for (int i = 0; i < _targets.Count; i++) { _targets[i].cd = 0f; SwingOpponentDamage.Hit(_targets[i], _dirX, _dirZ, force, up); }
                for (int i = 0; i < _rivalTargets.Count; i++)
                { _rivalTargets[i].cd = 0f; _rivalTargets[i].TakeHit(_dirX, _dirZ, force, up, 0.25f, null, true); }
                for (int i = 0; i < _civTargets.Count; i++)
                { _civTargets[i].hitCd = 0f; SwingBystanders.HisBlow(_civTargets[i], _dirX, _dirZ, force, up, true); }
                for (int i = 0; i < _actorTargets.Count; i++) if (_actorTargets[i] != null) _actorTargets[i].Struck(_dirX, _dirZ, force, up, false, _actorTargets[i].Body, "slung on a web");
                // launch-frame backstep: 6.5 if grounded, 3.5 if airborne
                float back = motor && motor.Grounded ? 6.5f : 3.5f;
                // The backstep is applied only to a non-kinematic Rigidbody. It is divided by U,
                // so 6.5 becomes about 0.96 in Rigidbody units.
                if (_rb && !_rb.isKinematic) { var v = _rb.linearVelocity; v.x -= _dirX * back / U; v.z -= _dirZ * back / U; _rb.linearVelocity = v; }
                if (combat) combat.AddShake(0.55f);
                // remove ONLY the thrown target's web
                if (_targetL != null && SwingCombatWeb.TargetL == _targetL) SwingCombatWeb.ClearHand(true);
                if (_targetR != null && SwingCombatWeb.TargetR == _targetR) SwingCombatWeb.ClearHand(false);
                if (_rivalL != null && SwingCombatWeb.RivalL == _rivalL) SwingCombatWeb.ClearHand(true);
                if (_rivalR != null && SwingCombatWeb.RivalR == _rivalR) SwingCombatWeb.ClearHand(false);
                if (_civL != null && SwingCombatWeb.CivL == _civL) SwingCombatWeb.ClearHand(true);
                if (_civR != null && SwingCombatWeb.CivR == _civR) SwingCombatWeb.ClearHand(false);
                if (_actorL != null && SwingCombatWeb.ActorL == _actorL) SwingCombatWeb.ClearHand(true);
                if (_actorR != null && SwingCombatWeb.ActorR == _actorR) SwingCombatWeb.ClearHand(false);
            }
            // At Dur every snapshot and list is cleared, so Owns and Progress report idle and a
            // new throw may start.
            if (_t >= Dur) { _active = false; _targets.Clear(); _rivalTargets.Clear(); _civTargets.Clear(); _actorTargets.Clear(); _targetL = _targetR = null; _rivalL = _rivalR = null; _civL = _civR = null; _actorL = _actorR = null; _mask = 0; }
        }

        /// <summary>
        /// True only during wind-up, before launch, for targets in this throw; after launch the
        /// targets are no longer owned.
        /// </summary>
        public bool Owns(SwingOpponent o) => _active && !_launched && o != null && _targets.Contains(o);
        public bool Owns(SwingRival rv) => _active && !_launched && rv != null && _rivalTargets.Contains(rv);
    }
}
