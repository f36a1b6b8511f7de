/*
 * Tracks the player's wounds, deaths and respawns. Damage comes in through the static entry points
 * (Slammed, Kill, Drowned, Hurt) and the motor's Landed event, and adds up against a maximum that
 * depends on whether a power is active. A fatal result is only queued in _pendingDeath; Update
 * turns it into Die on its next run. While he is alive, Update heals him after a pause and records
 * a safe spot every 0.4 s. While he is dead, it slows the world, shows the death card, waits for a
 * fresh continue press, and then Respawn picks where he comes back. OnGUI draws the red wound
 * vignette and the death darkening.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(80)]
    public sealed class SwingPlayerDamage : MonoBehaviour
    {
        /// <summary>
        /// Scale factor between two position spaces: opponent anchors and the apartment spawn are
        /// divided by it, and street-height lookups take positions multiplied by it.
        /// </summary>
        private const float U = 6.76f;

        public static SwingPlayerDamage Instance { get; private set; }
        /// <summary>
        /// False when no instance exists, so callers need no null check.
        /// </summary>
        public static bool Dead => Instance != null && Instance._dead;
        private const float GraceSeconds = 0.6f;   // after a wound, before the next one lands
        private const float UpShield = 2f;         // after he gets UP (revive / respawn), unkillable
        private const float SafeAfterHurt = 8f;    // don't recapture a safe spot this soon after a hit
        private const float SafeFromEnemy = 18f;   // …or standing this near a live opponent
        private const float HealPauseLight = 1f;
        private const float HealPauseHeavy = 2.5f;
        private const float HealRateLight = 0.3f;  // share of the bar per second once the pause is over
        private const float HealRateHeavy = 0.06f;
        /// <summary>
        /// Drop heights in metres for a hard landing. Between them, damage rises linearly: a 6.75 m
        /// drop gives bar (6.75-4.5)/(9-4.5) = 0.5, which is half of MaxWounds.
        /// </summary>
        private const float HardSafe = 4.5f, HardDeadly = 9f;
        /// <summary>
        /// A rolled landing shifts the band: a 10 m roll gives (10-7.5)/5 = 0.5, where a hard
        /// landing from 10 m is fatal.
        /// </summary>
        private const float SoftSafe   = 7.5f, SoftDeadly = 12.5f;

        // Null means there is no checkpoint to go back to.
        public static Func<Vector3?> RespawnOverride;
        /// <summary>
        /// Only has effect in Wound while powered and when ByPlayer is null; there it caps wounds
        /// at PoweredWoundCap of the bar.
        /// </summary>
        public static bool SuperLife;

        // The player whose powerup is on him; null = nobody's.
        public static string ByPlayer;
        /// <summary>
        /// Also caps the wounds he keeps when the powered state ends (see Update).
        /// </summary>
        const float PoweredWoundCap = 0.6f;

        /// <summary>
        /// Written only by this class: 1 while alive, eased toward 0 after death, and reset in
        /// OnDisable so a disabled component cannot leave the world frozen.
        /// </summary>
        public static float WorldTimeScale { get; private set; } = 1f;
        /// <summary>
        /// Base wound capacities; MaxWounds multiplies the chosen one by BodyK, which is floored at
        /// 1.
        /// </summary>
        public static float HealthPowered = 6f;
        public static float HealthHuman = 3f;
        public static float BodyK = 1f;

        /// <summary>
        /// Last frame's powered state, used to detect the moment power is lost.
        /// </summary>
        bool _wasPowered;
        /// <summary>
        /// Measured in the same units as MaxWounds; 0 is full health.
        /// </summary>
        float _wounds;
        bool _dead;
        bool _continueArmed;
        float _diedAt;
        /// <summary>
        /// Cause of a queued death; non-null means Update will call Die.
        /// </summary>
        string _pendingDeath;
        SwingPlayerMotor _motor;
        SwingPlayerCombatState _combat;
        Texture2D _vignette;
        Vector3 _safeAt;
        float _safeYaw;
        /// <summary>
        /// Unscaled time of the last safe-spot check, used as a 0.4 s throttle.
        /// </summary>
        float _safeT;
        bool _safeHad;
        SwingOpponentDirector _enemies;
        /// <summary>
        /// Starting far in the past keeps the grace window and heal pause from applying at startup.
        /// </summary>
        float _lastHurtAt = -100f;
        float _flashAt = -100f;
        /// <summary>
        /// Compared against unscaled time, so the shield still runs out while the world is slowed.
        /// </summary>
        float _shieldTo = -100f;
        string _cause = "";

        static bool Powered => !SwingAbilityWheel.NoAbility;
        static bool FallProof => Powered && SwingAbilityWheel.Current.name != "GUNNER";
        /// <summary>
        /// Example: powered gives 6 × max(1, BodyK) = 6, human gives 3. A health set near zero is
        /// still floored at 0.5 so the divisions below stay finite.
        /// </summary>
        static float MaxWounds => Mathf.Max(0.5f, (Powered ? HealthPowered : HealthHuman) * Mathf.Max(1f, BodyK));

        // ── lifecycle ──

        void Awake() { Instance = this; _motor = GetComponent<SwingPlayerMotor>(); _combat = GetComponent<SwingPlayerCombatState>(); }
        /// <summary>
        /// Awake and OnEnable both claim Instance, so the most recently enabled component wins.
        /// </summary>
        void OnEnable() { Instance = this; SwingPlayerMotor.Landed += OnLanded; }
        void OnDisable()
        {
            SwingPlayerMotor.Landed -= OnLanded;
            WorldTimeScale = 1f;
            if (Instance == this) Instance = null;
        }

        // ── actions ──

        public static void Heal()      { if (Instance != null && !Instance._dead) { Instance._wounds = 0f; Instance._shieldTo = Time.unscaledTime + UpShield; } }
        public static void RespawnNow(){ if (Instance != null && Instance._dead) Instance.Respawn(); }

        /// <summary>
        /// Returns true only while alive and with a scene checkpoint; Respawn checks
        /// RespawnOverride first, so he lands on it.
        /// </summary>
        public static bool ToSceneCheckpoint()
        {
            if (Instance == null || Instance._dead || RespawnOverride == null || RespawnOverride() == null) return false;
            Instance.Respawn();
            return true;
        }
        public static bool PoweredNow => Powered;

        /// <summary>
        /// Uses scaled Time.time, like the grace and heal timers.
        /// </summary>
        public static float HurtAt => Instance != null ? Instance._lastHurtAt : -100f;

        /// <summary>
        /// Converts a speed into the height of an equivalent plain drop and damages him by the
        /// hard-landing rule. The return value means the hit was lethal, or is queued to be; with
        /// kill false, nothing is applied and true just reports that the landing would kill.
        /// </summary>
        public static bool Slammed(float speed, string what, bool kill = true)
        {
            SwingPlayerDamage d = Instance;
            if (d == null || d._dead || d._motor == null || SwingHomeScreen.HudSuppressed) return false;
            if (FallProof) return false;

            // v²/2g with gravity floored at 1: at 10 m/s and gravity 10 this gives 5 m.
            float drop = speed * speed / (2f * Mathf.Max(1f, d._motor.gravity));      // the fall a plain drop would give
            // The span is HardSafe itself, so the bar fills at 2 × 4.5 = 9 m: 5 m gives 0.11, 6.75
            // m gives 0.5.
            float bar = Mathf.Clamp01((drop - HardSafe) / HardSafe);              // 0 at the landing-safe height
            // A partial bar still counts as lethal when the wounds already carried plus the new
            // share would fill the bar.
            bool lethal = bar >= 1f || (bar > 0f && d._wounds + bar * MaxWounds >= MaxWounds - 0.001f);
            Debug.Log("[SWING] damage · SLAM " + speed.ToString("0.0") + " m/s (a " + drop.ToString("0.0")
                    + " m fall's) · " + (bar >= 1f ? "fatal" : bar <= 0f ? "nothing" : "+" + (bar * MaxWounds).ToString("0.0") + " wounds")
                    + (lethal && !kill ? " · dead when he lands" : ""));
            if (bar <= 0f) return false;
            if (lethal && !kill) return true;
            // A full bar queues death instead of wounding, which also bypasses the shield and
            // set-piece checks in Wound.
            if (bar >= 1f) { d._pendingDeath = what; return true; }
            // ignoreGrace lets a slam land right after another hit. Wound can still refuse the hit
            // (shield, cutscene), yet the return value reports the computed lethality.
            d.Wound(bar * MaxWounds, what, ignoreGrace: true);
            return lethal;
        }

        // "What he is doing is fatal" - kill him outright.
        public static void Kill(string what)
        {
            SwingPlayerDamage d = Instance;
            if (d == null || d._dead || SwingHomeScreen.HudSuppressed) return;
            if (FallProof) return;
            d._pendingDeath = what;
        }

        /// <summary>
        /// Unlike Kill, this is not blocked by FallProof, so a powered player can still drown.
        /// </summary>
        public static void Drowned(string what)
        {
            SwingPlayerDamage d = Instance;
            if (d == null || d._dead || SwingHomeScreen.HudSuppressed) return;
            d._pendingDeath = what;
        }

        /// <summary>
        /// SwingCape receives every call, even with no instance. A hit of 50 wounds or more skips
        /// the grace window.
        /// </summary>
        public static void Hurt(Component source, float wounds, string what)
        {
            SwingCape.Hurt(source, wounds, what);
            if (Instance != null) Instance.Wound(wounds, what, wounds >= 50f);
        }

        // ── falls: why he died, on the death card ──

        void OnLanded(SwingPlayerMotor m, float speedDown, bool soft)
        {
            if (m != _motor || _dead || speedDown <= 0f || SwingHomeScreen.HudSuppressed) return;
            float drop = speedDown * speedDown / (2f * Mathf.Max(1f, m.gravity));   // the fall that gives
            // No fall damage at all while SwingApexGiant.InCatBody is set, and no log either.
            if (SwingApexGiant.InCatBody) return;
            if (FallProof)
            {
                if (drop >= HardSafe) Debug.Log("[SWING] damage · FALL " + drop.ToString("0.0") + " m · powered: nothing");
                return;
            }

            float safe   = soft ? SoftSafe   : HardSafe;
            float deadly = soft ? SoftDeadly : HardDeadly;
            if (drop < safe) return;

            float bar = Mathf.Clamp01((drop - safe) / (deadly - safe));
            string what = "a " + drop.ToString("0.0") + " m fall" + (soft ? " (rolled)" : "");
            Debug.Log("[SWING] damage · FALL " + drop.ToString("0.0") + " m at " + speedDown.ToString("0.0")
                    + " m/s, " + (soft ? "rolled" : "knees locked") + " · safe " + safe.ToString("0.0")
                    + ", deadly " + deadly.ToString("0.0") + " · " + (bar >= 1f ? "fatal" : "+" + (bar * MaxWounds).ToString("0.0") + " wounds"));
            if (bar >= 1f) _pendingDeath = what;     // die after the landing resolves, not inside the event
            else Wound(bar * MaxWounds, what, ignoreGrace: true);
        }

        // ── wounds ──

        void Wound(float amount, string what, bool ignoreGrace)
        {
            if (_dead || amount <= 0f || SwingHomeScreen.HudSuppressed) return;
            if (SwingCutscene.Playing || SwingTitleCard.Up || SwingBulletCam.Active) return;   // a set piece cannot be interrupted
            if (Time.unscaledTime < _shieldTo) return;          // just got up — give him a second to move
            // The grace window runs on scaled time, so it lasts longer in real time while the
            // world is slowed.
            if (!ignoreGrace && Time.time - _lastHurtAt < GraceSeconds) return;
            _wounds += amount;
            // Another player's powerup names the killer instead of the wound.
            if (ByPlayer != null) what = ByPlayer;
            // SuperLife while powered caps the bar short of death.
            else if (SuperLife && Powered) _wounds = Mathf.Min(_wounds, MaxWounds * PoweredWoundCap);
            _lastHurtAt = Time.time;
            _flashAt = Time.unscaledTime;
            SwingRumble.Wound(amount);
            SwingSfx.Hurt(transform.position + Vector3.up);
            Debug.Log("[SWING] damage · " + what + " · " + _wounds.ToString("0.0") + " / " + MaxWounds.ToString("0")
                    + " wounds" + (Powered ? " (powered)" : " (human)"));
            // The 0.001 tolerance lets float sums that land just short of the maximum still kill.
            if (_wounds >= MaxWounds - 0.001f) _pendingDeath = ByPlayer != null ? "killed by " + ByPlayer : what;
        }

        // ── the heal, the grace pulse, and the death ──

        void Update()
        {
            // The cause is copied and cleared before Die, so it is consumed exactly once.
            if (_pendingDeath != null && !_dead) { string k = _pendingDeath; _pendingDeath = null; Die(k); }
            _pendingDeath = null;                    // a landing that does not kill must not kill later

            if (!_dead)
            {
                KeepSafeSpot();
                // Restores normal speed every living frame after a respawn or a clear.
                WorldTimeScale = 1f;

                // Losing the powered state caps the wounds he carries over.
                bool powered = Powered;
                // MaxWounds is already the human value here: 5 of 6 wounds when power drops become
                // min(5, 3 × 0.6) = 1.8.
                if (_wasPowered && !powered) _wounds = Mathf.Min(_wounds, MaxWounds * PoweredWoundCap);
                _wasPowered = powered;

                // The heavier the wounds, the longer the pause and the slower the heal.
                if (_wounds > 0f)
                {
                    float heavy = Mathf.Clamp01(_wounds / MaxWounds);
                    // Example at half the bar: the pause is 1.75 s, then he heals 0.18 of
                    // MaxWounds per second. The heaviness is recomputed every frame, so healing
                    // speeds up as the wounds fall.
                    if (Time.time - _lastHurtAt > Mathf.Lerp(HealPauseLight, HealPauseHeavy, heavy))
                        _wounds = Mathf.Max(0f, _wounds - MaxWounds * Mathf.Lerp(HealRateLight, HealRateHeavy, heavy) * Time.deltaTime);
                }
                return;
            }

            // A HUD suppressed while he is dead clears the death in place, without moving him.
            if (SwingHomeScreen.HudSuppressed) { ClearDeath(); return; }

            float age = Time.unscaledTime - _diedAt;
            PostDeath(age);

            // Smoothstep on age: at 1.5 s s = 0.5 and the scale is 0.5; by 2 s it reaches 0.
            float slowMo = Mathf.Clamp01(age - 1f);                  // hold full speed for a second
            WorldTimeScale = 1f - slowMo * slowMo * (3f - 2f * slowMo);   // smoothstep 1 → 0
            if (WorldTimeScale < 0.01f) WorldTimeScale = 0f;

            // With a scene checkpoint, interact respawns him from 0.5 s on, without the
            // release-then-press rule used below.
            if (age > 0.5f && RespawnOverride != null && RespawnOverride() != null)
            {
                SwingInput inp = _motor != null ? _motor.input : null;
                if (inp == null) inp = GetComponent<SwingInput>();
                if (inp != null && inp.InteractPressed) { inp.ConsumeInteract(); Respawn(); return; }
            }

            // The press has to start from released, so one still held from gameplay
            // cannot walk straight through the card.
            if (age < 2.2f) return;
            // _continueArmed is reset in Die, so the hold that carried over from gameplay must be
            // released first.
            if (!ContinueHeld()) { _continueArmed = true; return; }
            if (_continueArmed) Respawn();
        }

        /// <summary>
        /// Order matters: he is marked dead first, then dropped out of vehicles, seats and webs,
        /// and only then knocked down, so his motion state is reset before the knockdown.
        /// </summary>
        void Die(string cause)
        {
            _dead = true;
            _diedAt = Time.unscaledTime;
            _cause = cause;
            _wounds = MaxWounds;
            _continueArmed = false;             // require a fresh press before the card can close

            if (SwingDriver.Active || SwingDriver.Transitioning) { if (SwingDriver.Instance != null) SwingDriver.Instance.ExitNow(); }
            SwingBoats.LetGo();
            SwingAircraft.LetGo();
            SwingParachute.LetGo();
            SwingShark.Cancel();
            if (_motor != null && _motor.Seated) _motor.StandUp();

            SwingWebSystem web = GetComponent<SwingWebSystem>();
            if (web != null) { web.Release(web.leftHand); web.Release(web.rightHand); }

            // Fall the way he was moving; a man standing still falls along his facing.
            Rigidbody rb = GetComponent<Rigidbody>();
            Vector3 vel = rb != null ? rb.linearVelocity : Vector3.zero;
            Vector3 flatV = new Vector3(vel.x, 0f, vel.z);
            // Below 0.2 m/s horizontal speed (squared 0.04), his facing is used instead of his
            // velocity.
            Vector3 diedTowards = flatV.sqrMagnitude > 0.04f ? flatV.normalized : transform.forward;
            if (_motor != null) _motor.ResetTraversalState();
            if (_combat != null)
            {
                _combat.HoldDown = true;    // no wake-up swell — he stays down
                // The fourth argument scales with horizontal speed: at 5 m/s it is 5 × 6.76 × 0.5
                // = 16.9, clamped to 12–90.
                _combat.Knockdown(diedTowards.x, diedTowards.z, 99f,
                                  Mathf.Clamp(flatV.magnitude * U * 0.5f, 12f, 90f), 70f);
            }
            SwingRumble.Death();
            SwingSfx.Died(transform.position);
            Debug.Log("[SWING] damage · DIED · " + cause);
        }

        /// <summary>
        /// Clears the death, then picks a spot in priority order: scene checkpoint, story replay
        /// (which places him itself and returns early), own safe spot outside network rooms, story
        /// checkpoint, room flat, apartment. If none applies, he gets up where he fell.
        /// </summary>
        void Respawn()
        {
            ClearDeath();

            SwingWebSystem web = GetComponent<SwingWebSystem>();
            if (web != null) { web.Release(web.leftHand); web.Release(web.rightHand); }
            SwingAirTricks trick = GetComponent<SwingAirTricks>();
            if (trick != null) trick.Clear();
            if (_motor != null) _motor.ResetTraversalState();
            SwingInput respawnInput = GetComponent<SwingInput>();
            if (respawnInput != null) respawnInput.DropPendingJump();
            // The shield is granted before any branch, so even the story-replay path gets it.
            _shieldTo = Time.unscaledTime + UpShield;
            SwingWanted.Forget();

            Vector3 where = transform.position;
            string from = "where he fell";
            float? backTo = null;
            Vector3? scene = RespawnOverride != null ? RespawnOverride() : null;
            if (scene.HasValue)
            {
                where = scene.Value + Vector3.up * HealRateLight;
                from = "the course's last checkpoint";
            }
            else if (SwingStoryGuide.DeathReplays)
            {
                UnityEngine.Debug.Log("[SWING] damage · back to the story's checkpoint");
                SwingStoryGuide.RetryCheckpoint();
                return;
            }
            else if (!SwingNet.InRoom && _safeHad) { where = _safeAt + Vector3.up * HealRateLight; backTo = _safeYaw; from = "where he last stood safe"; }
            else if (SwingStoryGuide.Respawn(out Vector3 guided, out float guidedYaw))
            {
                where = guided + Vector3.up * HealRateLight;
                backTo = guidedYaw;
                from = "the story's last checkpoint";
            }
            else if (SwingRoomStart.HasFlat) { where = SwingRoomStart.HomeWorld; backTo = SwingRoomStart.HomeYaw; from = "his flat in the room"; }
            else if (SwingApartment.Ready)  { where = SwingApartment.SpawnSource / U; from = "the apartment"; }

            Rigidbody rb = GetComponent<Rigidbody>();
            // Sets both the body and the transform and zeroes velocities, so no fall speed carries
            // into the new spot.
            if (rb != null) { rb.position = where; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            transform.position = where;
            if (backTo.HasValue && _motor != null)
            {
                _motor.FaceYaw(backTo.Value);
                SwingCameraRig rigB = UnityEngine.Object.FindFirstObjectByType<SwingCameraRig>();
                if (rigB != null) rigB.SnapLook(backTo.Value, 0f);
            }

            Debug.Log("[SWING] damage · respawned in " + from + ", whole.");
        }

        /// <summary>
        /// Runs at most every 0.4 s of unscaled time. The timestamp updates even when the spot is
        /// rejected, and nothing is recorded within 8 s of a hit or near a live opponent.
        /// </summary>
        void KeepSafeSpot()
        {
            if (Time.unscaledTime - _safeT < 0.4f) return;
            _safeT = Time.unscaledTime;
            if (Time.time - _lastHurtAt < SafeAfterHurt) return;
            if (EnemyNear()) return;

            // Driving: where the car is, on the street surface.
            SwingDriver drv = SwingDriver.Instance;
            if (SwingDriver.Active && drv != null && drv.Car != null && drv.Car.root != null)
            {
                Vector3 cp = drv.Car.root.position;
                // Snaps the car spot to the street height, converting to the lookup's scale and
                // back.
                cp.y = SwingCityBoxes.StreetSurfaceHeightAt(cp.x * U, cp.z * U) / U;
                if (SwingWaterReset.InWater(cp)) return;    // a safe spot under water is how you drown
                _safeAt = cp; _safeYaw = drv.Car.root.eulerAngles.y; _safeHad = true;
                return;
            }

            bool onFoot = _motor != null && _motor.Grounded && !SwingFire.PlayerBurning
                       && !SwingParachute.Holding && !SwingBoats.Aboard && !SwingSubwayTrain.Riding && !SwingSkydive.OnTheEdge;
            if (!onFoot || SwingWaterReset.InWater(transform.position)) return;

            // Standing on something with a rigidbody is no safe spot.
            RaycastHit cap;
            // Probes from 0.5 m above his feet, 2.5 m down, ignoring triggers; any ground with a
            // rigidbody disqualifies the spot.
            bool onMoving = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out cap,
                                            2.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) && cap.rigidbody != null;
            if (onMoving) return;

            _safeAt = transform.position;
            // The onFoot check above already ensured _motor is non-null.
            _safeYaw = _motor.FacingYaw;
            _safeHad = true;
        }

        /// <summary>
        /// Looks up the director once and caches it, then compares horizontal distance only against
        /// opponents that are neither switched off nor dead.
        /// </summary>
        bool EnemyNear()
        {
            if (_enemies == null) _enemies = UnityEngine.Object.FindFirstObjectByType<SwingOpponentDirector>();
            if (_enemies == null) return false;
            Vector3 me = transform.position;
            IReadOnlyList<SwingOpponent> opps = _enemies.Opponents;
            for (int i = 0; i < opps.Count; i++)
            {
                SwingOpponent o = opps[i];
                if (SwingOpponentDirector.Off(o) || o.Dead) continue;
                Vector3 d = o.anchor / U - me; d.y = 0f;
                if (d.sqrMagnitude < SafeFromEnemy * SafeFromEnemy) return true;
            }
            return false;
        }

        /// <summary>
        /// Compares horizontally only. Once a safe spot exists, at holds it even when the result is
        /// false.
        /// </summary>
        public static bool StoodNear(Vector3 p, float metres, out Vector3 at)
        {
            at = Vector3.zero;
            SwingPlayerDamage d = Instance;
            if (d == null || !d._safeHad) return false;
            at = d._safeAt;
            float dx = at.x - p.x, dz = at.z - p.z;
            return dx * dx + dz * dz < metres * metres;
        }

        public static void ForgetSafeSpot()
        {
            // Searches the scene instead of using Instance, so it works even if Instance has been
            // cleared.
            SwingPlayerDamage d = UnityEngine.Object.FindFirstObjectByType<SwingPlayerDamage>();
            if (d != null) d._safeHad = false;
        }

        /// <summary>
        /// Resets health, fire and the knockdown, but neither moves him nor grants the shield;
        /// Respawn does those.
        /// </summary>
        void ClearDeath()
        {
            _dead = false;
            SwingFire.PutOutPlayer();
            SwingFire.Fireproof = false;
            _wounds = 0f;
            _lastHurtAt = -100f;
            _pendingDeath = null;
            WorldTimeScale = 1f;
            if (_combat != null) { _combat.EndKnockdown(); _combat.Revive(); }
        }

        // ── input ──

        static bool ContinueHeld()
        {
            // Reads both the new Input System devices and the legacy Input API. SwingDirector.On
            // blocks continuing entirely.
            if (SwingDirector.On) return false;
            bool now = false;
            Gamepad pad = Gamepad.current;
            Keyboard kb = Keyboard.current;
            if (pad != null) now |= pad.buttonSouth.isPressed || pad.startButton.isPressed;
            if (kb != null) now |= kb.spaceKey.isPressed || kb.enterKey.isPressed;
            now |= UnityEngine.Input.GetKey(KeyCode.Space) || UnityEngine.Input.GetKey(KeyCode.Return);
            return now;
        }

        // ── the card + the vignette ──

        void OnGUI()
        {
            // Drawing only on repaint events keeps the textures from being issued once per input
            // event.
            if (Event.current.type != EventType.Repaint) return;
            if (SwingHomeScreen.HudSuppressed) return;
            GUI.depth = _dead ? -49 : 50;

            float heavy = _dead ? 1f : Mathf.Clamp01(_wounds / MaxWounds);
            // The hurt flash fades linearly over 0.45 s after the last wound.
            float flash = Mathf.Clamp01(1f - (Time.unscaledTime - _flashAt) / 0.45f);
            Rect screen = new Rect(0f, 0f, Screen.width, Screen.height);

            Color keep = GUI.color;
            if (heavy > 0.001f || flash > 0f)
            {
                if (_vignette == null) _vignette = BuildVignette();
                Color tint = Color.Lerp(new Color(0.8f, 0.04f, 0.04f), new Color(0.3f, 0f, 0f), heavy);
                // At half the bar with no flash, alpha is 0.35 + 0.25 = 0.6; a fresh hit adds up
                // to 0.35, clamped to 1.
                float alpha = (heavy > 0.001f ? 0.35f + 0.5f * heavy : 0f) + 0.35f * flash;
                GUI.color = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(alpha));
                GUI.DrawTexture(screen, _vignette, ScaleMode.StretchToFill);
                if (heavy > 0.5f)            // near-dead: the edges close in
                {
                    GUI.color = new Color(0.15f, 0f, 0f, Mathf.Clamp01((heavy - 0.5f) * 1.4f));
                    // The second pass is oversized by 20% each way, which pulls the clear centre
                    // inward; at a full bar its alpha is 0.7.
                    GUI.DrawTexture(new Rect(-Screen.width * 0.1f, -Screen.height * 0.1f,
                                              Screen.width * 1.2f, Screen.height * 1.2f),
                                    _vignette, ScaleMode.StretchToFill);
                }
            }

            if (_dead) DrawDeath(screen);

            GUI.color = keep;
        }

        void DrawDeath(Rect screen)
        {
            float age = Time.unscaledTime - _diedAt;
            // The darkening starts 0.3 s after death (reusing HealRateLight) and reaches 0.6 alpha
            // at 1.8 s.
            GUI.color = new Color(0.04f, 0f, 0f, 0.6f * Mathf.Clamp01((age - HealRateLight) / 1.5f));
            GUI.DrawTexture(screen, Texture2D.whiteTexture);
        }

        void PostDeath(float age)
        {
            // The card fades in between 0.5 s and 1.3 s after death.
            float fade = Mathf.Clamp01((age - 0.5f) / 0.8f);
            SwingAsk again = default;
            // The prompt matches what Update accepts: interact after 0.5 s with a scene
            // checkpoint, otherwise jump after 2.2 s.
            if (RespawnOverride != null && RespawnOverride() != null)
            { if (age > 0.5f) again = SwingAsk.Interact("BACK TO THE CHECKPOINT"); }
            else if (age > 2.2f)
                again = SwingAsk.Jump(SwingNet.InRoom ? "TRY AGAIN" : "BACK TO THE CHECKPOINT");
            SwingCard.Band("YOU", "DIED", SwingUI.DangerC,
                           string.IsNullOrEmpty(_cause) ? null : _cause.ToUpperInvariant(), again, fade);
        }

        /// <summary>
        /// Built lazily once. Alpha is 0 inside 45% of the centre-to-corner distance and rises
        /// smoothly to opaque at the corners; colour comes from GUI.color.
        /// </summary>
        static Texture2D BuildVignette()
        {
            Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "SwingDamageVignette" };
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[256 * 256];
            float mid = 127.5f, max = mid * Mathf.Sqrt(2f);
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float r = Mathf.Sqrt((x - mid) * (x - mid) + (y - mid) * (y - mid)) / max;
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, r));
                    px[y * 256 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            t.SetPixels32(px);
            // Uploads the texture without mipmaps and drops the CPU copy of the pixels.
            t.Apply(false, true);
            return t;
        }
    }
}
