/*
 * Draws the gun HUD and scope overlay, works out where the gun is aimed, and fires rounds on foot
 * or from a car. Aim sets AimPoint and the _hit fields that the firing paths read. In a car,
 * DriveBy runs each frame: it steps reload and swap, handles gun choice, calls Aim, and then gates
 * Fire on ammo, the _ready timer and SwingDriveBy.Ready. Fire and FireDart choose a muzzle and a
 * spread direction, then hand off to SpawnProjectile, which reuses a dead entry of the shared
 * _projectiles list before allocating a new one. _driveByShot is true only around DriveBy's call
 * to Fire, and it switches the muzzle, sound position and FX owner to the car.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingGunner : MonoBehaviour
    {
        /// <summary>
        /// Lays the whole readout out leftward from the dock's bottom-right corner (x, bottom),
        /// using a fixed 240-pixel width for the text, ticks and reload bar.
        /// </summary>
        void DrawAmmoHud()
        {
            // IMGUI also calls the GUI for layout and input events, and those draw nothing, so the
            // method returns early for them.
            if (Event.current.type != EventType.Repaint) return;
            if (!SwingHud.Dock(SwingHud.Region.BottomRight, "gun.ammo", new Vector2(240f, 72f), out Rect dock)) return;
            float x = dock.xMax, bottom = dock.yMax;
            // Styles are created lazily inside the GUI call, where GUI.skin is usable, and then
            // cached for later frames.
            if (_ammoNumStyle == null)
                _ammoNumStyle = new GUIStyle(GUI.skin.label) { fontSize = 32, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
            if (_ammoReloadStyle == null)
                _ammoReloadStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
            string num = $"{CurrentAmmo} / {CurrentMagSize}";
            var numRect = new Rect(x - 240f, bottom - 46f, 240f, LightAngle);
            // A dark copy offset by 2 pixels goes first, so it sits behind the real text as a
            // shadow.
            GUI.color = new Color(0f, 0f, 0f, DemoMoveAt); GUI.Label(new Rect(numRect.x + 2f, numRect.y + 2f, numRect.width, numRect.height), num, _ammoNumStyle);
            // The count turns red only when the magazine is empty and no reload has started.
            GUI.color = (CurrentAmmo == 0 && !Reloading) ? new Color(1f, 0.35f, 0.3f, 1f) : Color.white;
            GUI.Label(numRect, num, _ammoNumStyle);
            // The floor of 1 avoids dividing by zero when the magazine size is 0. For 6 slots:
            // tickW = (240 − 5·2) / 6 ≈ 38.3 pixels.
            int slots = Mathf.Max(1, CurrentMagSize);
            float gap = 2f, tickW = (240f - (slots - 1) * gap) / slots, tickY = bottom - HoldOnLineDegrees;
            for (int i = 0; i < slots; i++)
            {
                float lx = x - 240f + i * (tickW + gap);
                // The first CurrentAmmo ticks from the left are gold and the rest are faint, so
                // rounds read as filling from the left.
                GUI.color = i < CurrentAmmo ? new Color(1f, 0.86f, 0.45f, 1f) : new Color(1f, 1f, 1f, 0.18f);
                GUI.DrawTexture(new Rect(lx, tickY, tickW, HoldOnLineDegrees), Texture2D.whiteTexture);
            }
            if (Reloading)
            {
                GUI.color = new Color(1f, 0.86f, 0.45f, 1f); GUI.Label(new Rect(x - 240f, bottom - 70f, 240f, 20f), "RELOADING", _ammoReloadStyle);
                float barY = bottom - 52f;
                GUI.color = new Color(1f, 1f, 1f, 0.18f); GUI.DrawTexture(new Rect(x - 240f, barY, 240f, 4f), Texture2D.whiteTexture);
                // The fill width is 240 scaled by ReloadProgress, so a progress of 0.5 draws 120
                // pixels over the faint track.
                GUI.color = new Color(1f, 0.86f, 0.45f, 1f); GUI.DrawTexture(new Rect(x - 240f, barY, 240f * ReloadProgress, 4f), Texture2D.whiteTexture);
            }
            // GUI.color is global IMGUI state, so it is reset to avoid tinting whatever draws
            // next.
            GUI.color = Color.white;
        }
        /// <summary>
        /// Builds the scope vignette once into the static _scopeMask. The Unity bool test also
        /// rebuilds it if the texture was destroyed. Alpha is 0 inside radius 0.4·512 = 204.8 px
        /// and ramps to opaque black over 0.02·512 = 10.24 px. For example, a pixel 210 px from the
        /// centre gets (210 − 204.8) / 10.24 ≈ 0.51, which gives an alpha of about 129.
        /// </summary>
        static Texture2D ScopeMask()
        {
            if (_scopeMask) return _scopeMask;
            const int n = 512;
            // HideAndDontSave keeps the generated texture out of the hierarchy and out of saved
            // scenes. Clamp stops edge pixels from wrapping when the texture is stretched.
            _scopeMask = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            _scopeMask.wrapMode = TextureWrapMode.Clamp;
            Vector2 center = new(n / 2f, n / 2f);
            float inner = n * 0.4f, width = n * 0.02f;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    byte a = (byte)(Mathf.Clamp01((Vector2.Distance(new Vector2(x, y), center) - inner) / width) * 255f);
                    px[y * n + x] = new Color32(0, 0, 0, a);
                }
            _scopeMask.SetPixels32(px);
            _scopeMask.Apply();
            return _scopeMask;
        }
        void DrawScopeOverlay()
        {
            // The ring is a square whose side is the larger screen dimension, centred on screen,
            // so the circle stays round. The overflow on the shorter axis falls off screen.
            float size = Mathf.Max(Screen.width, Screen.height), cy = Screen.height * 0.5f;
            var ring = new Rect((Screen.width - size) * 0.5f, cy - size * 0.5f, size, size);
            // The full-screen tint is skipped when it is effectively transparent.
            if (scopeViewTint.a > 0.001f)
            {
                GUI.color = scopeViewTint; GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            GUI.DrawTexture(ring, ScopeMask());
            // Darts get drop-compensation bars; every other weapon gets mil dots.
            if (Current == Weapon.Dart) DrawDartMarks(Screen.width * 0.5f, cy);
            else DrawMilDots(Screen.width * 0.5f, cy);
        }
        /// <summary>
        /// Spaces the dots with a small-angle approximation: pixels per radian is Screen.height
        /// divided by the camera's vertical field of view. At 1080 px and 60° (1.047 rad) that
        /// gives about 1.03 px per mrad, so the 2 mrad dot sits about 2 px from the centre. Four
        /// arms with five dots each make 20 dots.
        /// </summary>
        void DrawMilDots(float cx, float cy)
        {
            var cam = aimCamera;
            if (!cam) return;
            float fov = cam.fieldOfView * Mathf.Deg2Rad;
            // A field of view near zero would blow up the pixels-per-radian division, so no dots
            // are drawn.
            if (fov < 1e-3f) return;
            float pxPerMrad = Screen.height / fov * 1e-3f;
            GUI.color = new Color(0.85f, 0.1f, 0.1f, 0.65f);
            for (int k = 2; k <= 10; k += 2)
            {
                float off = k * pxPerMrad;
                // Dot size follows the mrad scale, clamped to 3–14 px so it stays visible at wide
                // zoom and small at narrow zoom.
                float d = Mathf.Clamp(pxPerMrad * 0.9f, 3f, 14f);
                float r = d * 0.5f;
                GUI.DrawTexture(new Rect(cx - r, cy - off - r, d, d), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx - r, cy + off - r, d, d), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx - off - r, cy - r, d, d), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx + off - r, cy - r, d, d), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }
        /// <summary>
        /// Draws holdover bars below the centre for ranges 25, 50, 75 and 100. The drop angle is
        /// dartDrop·range / (2·speed²). For instance, with dartDrop 9.81, speed 50 and range 25,
        /// that is 0.049 rad, about 50 px at 1031 px per radian.
        /// </summary>
        void DrawDartMarks(float cx, float cy)
        {
            var cam = aimCamera;
            if (!cam) return;
            float fov = cam.fieldOfView * Mathf.Deg2Rad;
            // A dart speed below 1 would make the squared speed tiny and the drop enormous, so no
            // marks are drawn.
            if (fov < 1e-3f || dartSpeed < 1f) return;
            float pxPerRad = Screen.height / fov;
            float k = SwingUI.K;
            GUI.color = new Color(0.9f, 0.9f, 0.86f, DemoMoveAt);
            float barH = Mathf.Max(1f, Mathf.Round(1.2f * k));
            for (int i = 1; i <= 4; i++)
            {
                float range = 25f * i;
                // Ranges only increase, so the first one past dartRange ends the loop.
                if (range > dartRange) break;
                float fall = dartDrop * range / (2f * dartSpeed * dartSpeed) * pxPerRad;
                // Bars closer than 3·k px to the centre, or lower than 45% of the screen height,
                // are skipped.
                if (fall < 3f * k || fall > Screen.height * 0.45f) continue;
                // Bars narrow with range: their half-widths are 9k, 7k, 5k and 3k.
                float halfW = (11f - 2f * i) * k;
                GUI.DrawTexture(new Rect(cx - halfW, cy + fall - barH * 0.5f, halfW * 2f, barH), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }
        /// <summary>
        /// Sets AimPoint, and marks a surface hit in _hit, _hitPoint and _hitNormal. Lock-on takes
        /// priority over the free ray.
        /// </summary>
        void Aim()
        {
            Camera cam = aimCamera;
            Vector3 origin, dir;
            if (cam != null)
            {
                // When scoped, the ray leaves the viewport centre; otherwise it leaves the centre
                // column at height aimViewportY.
                Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, Scoped ? 0.5f : aimViewportY, 0f));
                origin = ray.origin; dir = ray.direction;
                // The ray origin is pushed forward along its direction by the distance
                // SwingCover.AimRaySkip returns.
                origin += dir * SwingCover.AimRaySkip(origin, dir);
                // The overhead camera mode replaces the ray entirely.
                if (SwingDriverCamera.Overhead) SwingDriverCamera.OverheadAim(out origin, out dir);
            }
            else { origin = transform.position + Vector3.up; dir = transform.forward; }

            if (_lockOn == null) _lockOn = GetComponent<SwingLockOn>();
            Vector3? locked = null;
            _onLock = false;
            if (_lockOn != null)
            {
                Vector3 bodyU, hover;
                // Priority order: in a car or ride, the lock-on chest target is used; otherwise
                // hover aim; otherwise foot aim. Only the foot aim sets _onLock.
                if (SwingDriver.Active || SwingRide.On) locked = _lockOn.TargetChestSource;
                else if (_lockOn.HoverAim(out bodyU, out hover)) locked = bodyU * U;
                else if (_lockOn.FootAim(new Ray(origin, dir), out Vector3 body))
                { locked = body * U; _onLock = true; }
            }
            if (locked.HasValue)
            {
                // The lock-on values are divided by U here to get the target in the same space as
                // the ray origin.
                Vector3 target = locked.Value / U;
                Vector3 d = target - origin; float dist = d.magnitude;
                // The check ray stops 0.05 short of the target, so only something between the gun
                // and the target counts as a blocker. A blocker becomes the aim point and is
                // recorded as a hit.
                if (dist > 0.05f && Physics.Raycast(origin, d / dist, out RaycastHit blocker, dist - 0.05f,
                        _motor != null ? (int)_motor.environmentMask : Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                { AimPoint = blocker.point; _hit = true; _hitPoint = blocker.point; _hitNormal = blocker.normal; }
                else { AimPoint = target; _hit = false; }
                // Returning here keeps the free raycast below from overriding a lock.
                return;
            }
            int mask = _motor != null ? (int)_motor.environmentMask : Physics.DefaultRaycastLayers;
            // With no hit, the aim point is placed at full range along the ray and _hit is
            // cleared.
            if (SwingBars.Raycast(origin, dir, out RaycastHit hitInfo, range, mask))
                { AimPoint = hitInfo.point; _hit = true; _hitPoint = hitInfo.point; _hitNormal = hitInfo.normal; }
            else { AimPoint = origin + dir * range; _hit = false; }
        }
        /// <summary>
        /// The per-frame car path. Reload and swap advance on unscaled time, before aiming and
        /// firing are decided.
        /// </summary>
        void DriveBy()
        {
            float nowT = Time.unscaledTime;
            StepReload(Time.unscaledDeltaTime);
            StepWeaponSwap(Time.unscaledDeltaTime);
            CarGunChoice();
            Aim();
            // SwingDriveBy.PastHisCar may move the aim point, given the camera position, or the
            // current AimPoint when there is no camera.
            AimPoint = SwingDriveBy.PastHisCar(
                aimCamera != null ? aimCamera.transform.position : AimPoint,
                AimPoint, range, _motor != null ? (int)_motor.environmentMask : Physics.DefaultRaycastLayers);
            // SwingDriveBy.Step hears that fire is held only when no swap is in progress.
            SwingDriveBy.Step(Current, AimPoint, _input.DriveByFireHeld && !IsSwapping, Reloading, Time.deltaTime);
            // A value of -1 marks "not held", so the next press starts a new hold and allows a new
            // refusal log.
            if (!_input.DriveByFireHeld) { _dbHeldAt = -1f; return; }
            if (_dbHeldAt < 0f) { _dbHeldAt = nowT; _dbSaid = false; }   // how long he's been holding it

            if (IsSwapping || Reloading) return;
            // An empty magazine starts a reload instead of firing.
            if (_ammo[(int)Current] <= 0) { StartReload(); return; }
            // _ready is the earliest unscaled time the next round may leave.
            if (nowT < _ready) { DriveByRefused(nowT, $"the gun's own rate, {_ready - nowT:0.00} s to go"); return; }
            if (!SwingDriveBy.Ready(AimPoint)) { DriveByRefused(nowT, SwingDriveBy.NotReady); return; }
            // The flag is set only for this call, so Fire and SpawnProjectile take the car muzzle
            // and skip the on-foot pullback.
            _driveByShot = true;
            Fire();
            _driveByShot = false;
            // Fire does not spend ammo itself, so the round is deducted here.
            _ammo[(int)Current]--;
            _ready = nowT + Cooldown();
            _dbLast = nowT;
        }
        /// <summary>
        /// Logs why no round left, at most once per hold. It logs only once the later of hold start
        /// and last shot is longer ago than the larger of DemoMoveAt and cooldown + 0.3 s. With a
        /// cooldown of 0.5 that wait is at least 0.8 s.
        /// </summary>
        void DriveByRefused(float now, string why)
        {
            if (_dbSaid || now - Mathf.Max(_dbHeldAt, _dbLast) < Mathf.Max(DemoMoveAt, Cooldown() + 0.3f)) return;
            _dbSaid = true;
            Debug.Log($"[SWING] drive-by · held {now - _dbHeldAt:0.0} s and no round: {why} ({SwingDriveBy.PoseName}, {(SwingDriverCamera.Mode == 0 ? "first person" : "third person")})");
        }
        /// <summary>
        /// Runs each frame while seated. A gap of more than 1 s since the last call counts as a new
        /// seating; that bumps _carSeats and restarts the 7 s teaching window.
        /// </summary>
        void CarGunChoice()
        {
            float nowT = Time.unscaledTime;
            if (nowT - _carSeatSeen > 1f) { _carSeatAt = nowT; _carSeats++; }
            _carSeatSeen = nowT;
            var pad = UnityEngine.InputSystem.Gamepad.current;
            var key = UnityEngine.InputSystem.Keyboard.current;
            if (!IsSwapping && ((pad != null && pad.buttonWest.wasPressedThisFrame)
                || (key != null && key.tKey.wasPressedThisFrame)))
            { // cycle to the next gun that isn't locked, by slot order
                int i = SlotOf(IsSwapping ? _pendingWeapon : Current);
                // Walks the slots from the next one, wrapping, for at most Slots.Length steps.
                // With 4 slots and the current gun in slot 2, it checks 3, 0, 1, then 2. The first
                // unlocked gun is requested.
                for (int k = 1; k <= Slots.Length; k++)
                {
                    var w = Slots[(i + k) % Slots.Length];
                    if (Locked(w)) continue;
                    RequestWeaponSwap(w);
                    break;
                }
                _carGunAt = nowT; SwingSfx.Ui("lamp_click");
            }
            // The gun name stays up for CarGunShown seconds after a switch, or while
            // SwingDriveBy.Up is true.
            bool shown = nowT - _carGunAt < CarGunShown;
            if (shown || SwingDriveBy.Up)
                SwingHud.Count("car.gun", "GUN",
                    GunNames[(int)(IsSwapping ? _pendingWeapon : Current)], SwingUI.Ink);
            // Otherwise, the shoot-and-switch teaching prompt shows only during the first 3
            // seatings, for 7 s each.
            if (SwingDriveBy.Up || shown)
                SwingHud.Prompt(SwingAsk.Press(SwingBtn.X, "T", "SWITCH GUN"), SwingHud.Pri.Teach);
            else if (_carSeats <= 3 && nowT - _carSeatAt < 7f)
                SwingHud.Prompt(SwingAsk.Hold(SwingBtn.LB, "LEFT CLICK", "SHOOT", -1f),
                    SwingAsk.Press(SwingBtn.X, "T", "SWITCH GUN"), SwingHud.Pri.Teach);
        }
        /// <summary>
        /// True only in a car or ride, within CarGunShown seconds of a gun switch.
        /// </summary>
        bool CarGunJustChosen => (SwingDriver.Active || SwingRide.On) && Time.unscaledTime - _carGunAt < CarGunShown;
        /// The world point a driver-side round leaves from.
        Vector3 DriveByMuzzle()
        {
            // Priority order: a forced muzzle, then the drive-by gun's muzzle, then a point worked
            // out from the car's body.
            if (SwingDriveBy.Forced) return SwingDriveBy.ForcedMuzzle;
            if (SwingDriveBy.Gun != null) return SwingDriveBy.Muzzle;
            var car = SwingDriver.Instance != null ? SwingDriver.Instance.Car : null;
            if (car == null || car.root == null) return transform.position + Vector3.up;
            // Eye height is 0.62 of the kind's height for trucks; other cars use
            // SwingFidelityCar's driver point.
            float eyeY = car.truck != null
                ? car.kind.h * 0.62f / U
                : SwingFidelityCar.DriverPointLocal(car.kind, -4.22f, 3.76f, 0.72f).y;
            // Offsets to the driver's side by 0.55 of the car width, along −right, and forward by
            // 0.1 of its length.
            return car.root.position - car.root.right * (car.kind.w * 0.55f / U)
                + Vector3.up * eyeY + car.root.forward * (car.kind.l * 0.1f / U);
        }
        void Fire()
        {
            // Keeps the gun raised for 0.8 s of unscaled time after each shot.
            _raiseUntil = Time.unscaledTime + 0.8f;
            // Darts take their own path, which makes no police report and gets no heat, pellets or
            // network event.
            if (Current == Weapon.Dart) { FireDart(); return; }
            // Reports a shot to SwingCopCars at most once per second of scaled time.
            if (Time.time - _reportedAt > 1f) { _reportedAt = Time.time; SwingCopCars.Report(transform.position * U); }

            var prop = ActiveGunProp();
            Vector3 muzzleWorld = _driveByShot ? DriveByMuzzle() : (prop != null ? prop.MuzzleWorld / U : transform.position + Vector3.up);
            // Per-weapon stats. Any weapon other than rifle, shotgun or sniper falls through to
            // the pistol values.
            float dmg = Current == Weapon.Rifle ? rifleDamage : Current == Weapon.Shotgun ? shotgunPelletDamage
                : Current == Weapon.Sniper ? sniperDamage : pistolDamage;
            float force = Current == Weapon.Rifle ? rifleForce : Current == Weapon.Shotgun ? shotgunForce
                : Current == Weapon.Sniper ? sniperForce : pistolForce;
            float up = Current == Weapon.Rifle ? rifleUp : Current == Weapon.Shotgun ? shotgunUp
                : Current == Weapon.Sniper ? sniperUp : pistolUp;
            float vel = Current == Weapon.Rifle ? rifleBulletSpeed : Current == Weapon.Shotgun ? shotgunBulletSpeed
                : Current == Weapon.Sniper ? sniperBulletSpeed : pistolBulletSpeed;
            Vector3 baseDir = (SwingCover.BlindAimPoint(AimPoint) - muzzleWorld).normalized;

            if (Current == Weapon.Shotgun)
            {
                // The cone narrows from shotgunSpreadDeg toward shotgunSpreadDeg·DemoMoveAt as
                // SteadyBlend rises, plus the blind-fire spread. Each pellet draws its own
                // direction within it.
                float cone = Mathf.Lerp(shotgunSpreadDeg, shotgunSpreadDeg * DemoMoveAt, SteadyBlend)
                    + SwingCover.BlindSpreadDeg;
                for (int i = 0; i < shotgunPelletCount; i++)
                    SpawnProjectile(muzzleWorld, SpreadFrom(muzzleWorld, baseDir, cone), vel, dmg, force, up, false);
            }
            else
            {
                // Scoped shots have zero spread. Unscoped, heat is capped at maxSpread and added
                // to hip spread, which fades with SteadyBlend.
                float spread = Scoped ? 0f : Mathf.Min(maxSpread, _heat) + hipFireSpread * (1f - SteadyBlend)
                    + SwingCover.BlindSpreadDeg;
                // Heat grows with every non-shotgun shot, scoped or not.
                _heat += spreadPerShot;
                SpawnProjectile(muzzleWorld, SpreadFrom(muzzleWorld, baseDir, spread), vel, dmg, force, up, IsSniper);
            }

            ShotCount++;
            SwingPathRecorder.Mark("shot");
            _fireKick = 1f;
            SwingRumble.Shot(Current);
            // With the muzzle under water, the water-round effect replaces the normal shot sound,
            // and the prop flash is skipped.
            bool turnUp = SwingWaterRounds.Under(muzzleWorld);
            if (turnUp) SwingWaterRounds.ShotUnder(Current, muzzleWorld, baseDir);
            else SwingSfx.Shot(Current, _driveByShot ? muzzleWorld : transform.position + Vector3.up * 1.4f);
            if (prop != null && !turnUp) prop.flashT = Current == Weapon.Shotgun ? 0.09f : 0.06f;

            var rb = GetComponent<Rigidbody>();
            // Shot FX inherit the car's velocity for drive-by shots, the rigidbody's velocity when
            // it is non-kinematic, and otherwise zero.
            SwingGunFX.Shot(Current, _driveByShot ? SwingDriveBy.Gun : prop, muzzleWorld, baseDir,
                _driveByShot ? SwingDriver.Velocity : rb != null && !rb.isKinematic ? rb.linearVelocity : Vector3.zero,
                transform);
            if (_driveByShot) SwingDriveBy.Shot(Current);
            // _firedDir was set by SpawnProjectile; for the shotgun it holds the last pellet's
            // direction.
            if (SwingNet.On) SwingNet.Fired(Current, muzzleWorld, _firedDir, vel);
            if (_combat != null) _combat.RaiseShake(Current == Weapon.Sniper ? 0.22f : Current == Weapon.Shotgun ? 0.26f : Current == Weapon.Rifle ? 0.16f : 0.11f);
        }

        void FireDart()
        {
            var prop = ActiveGunProp();
            Vector3 muzzle = _driveByShot ? DriveByMuzzle() : (prop != null ? prop.MuzzleWorld / U : transform.position + Vector3.up);
            Vector3 baseDir = (SwingCover.BlindAimPoint(AimPoint) - muzzle).normalized;
            // Dart spread fades with AimBlend rather than heat, and firing a dart adds no heat.
            float spread = Scoped ? 0f : dartHipSpread * (1f - AimBlend) + SwingCover.BlindSpreadDeg;
            Vector3 dir = SpreadFrom(muzzle, baseDir, spread);

            // The dart round carries no damage, force or upward push.
            SpawnProjectile(muzzle, dir, dartSpeed, 0f, 0f, 0f, false);
            ShotCount++;
            SwingPathRecorder.Mark("shot");
            _fireKick = 0.7f;
            SwingRumble.Pulse(0.2f, 0.45f, FpEyeForward, 0.55f, 0f);

            // A dry pop at the gun, and a whisper along where the dart went; under water only a muffled pop.
            bool turnUp = SwingWaterRounds.Under(muzzle);
            // Drive-by sound plays at the car muzzle; on foot it plays 1.4 units above the
            // shooter.
            Vector3 from = _driveByShot ? muzzle : transform.position + Vector3.up * 1.4f;
            SwingSfx.Scene("dart_shot", from, turnUp ? 0.45f : 1f, 5f, 22000f);
            if (!turnUp) SwingSfx.Scene("dart_whisper", muzzle + dir * 3f, 0.55f, 3f, 22000f);

            SwingGunFX.Shot(Weapon.Dart, _driveByShot ? SwingDriveBy.Gun : prop, muzzle, dir, Vector3.zero, transform);
            if (_driveByShot) SwingDriveBy.Shot(Current);

            if (_combat != null) _combat.RaiseShake(0.05f);
        }

        /// <summary>
        /// Fills one pooled projectile for this gun. The first dead entry is reused, and the list
        /// grows only when all entries are alive.
        /// </summary>
        void SpawnProjectile(Vector3 muzzleWorld, Vector3 firedDir, float speed, float damage,
            float force, float up, bool isSniper)
        {
            // Recorded for the network event that Fire sends after spawning.
            _firedDir = firedDir;
            Projectile p = null;
            for (int i = 0; i < _projectiles.Count; i++) if (!_projectiles[i].alive) { p = _projectiles[i]; break; }
            if (p == null) { p = new Projectile(); _projectiles.Add(p); }

            p.alive = true;
            p.pos = muzzleWorld;
            p.origin = muzzleWorld;
            // On foot, the start point is pulled back along the fire direction by the prop's
            // root-to-muzzle distance plus 0.15, capped at 1.2; origin stays at the muzzle. For
            // example, a distance of 0.4 gives a pullback of 0.55.
            if (!_driveByShot)
            {
                var prop = ActiveGunProp();
                if (prop != null && prop.root != null)
                {
                    float back = Vector3.Distance(prop.root.position, prop.MuzzleWorld / U) + 0.15f;
                    p.pos = muzzleWorld - firedDir * Mathf.Clamp(back, 0f, 1.2f);
                }
            }
            p.vel = firedDir * speed;
            // Lifetime is the time to cover range plus 1 s, with speed floored at 1. For example,
            // range 300 at speed 600 gives 1.5 s.
            p.life = range / Mathf.Max(1f, speed) + 1f;
            p.damage = damage;
            p.force = force;
            p.up = up;
            p.radius = hitRadius;
            p.holeScale = Current == Weapon.Shotgun ? 0.55f : Current == Weapon.Sniper ? 1.4f : Current == Weapon.Pistol ? 1.1f : 1f;
            p.isSniper = isSniper;
            // A reused entry keeps its old field values, so each one is reset here.
            p.quiet = false;
            p.weapon = Current;
            p.lastCar = null;
            p.ownJet = null;
            p.streak = 0f;
            p.dart = Current == Weapon.Dart;
            if (p.dart)
            {
                // Darts live only to dartRange plus 0.1 s, and use their own radius and streak.
                p.life = dartRange / Mathf.Max(1f, speed) + 0.1f;
                p.radius = dartRadius;
                p.streak = 0.55f;
            }
            // Must run before the trail material and width are set below.
            EnsureProjectileTrail(p);
            // The bullet camera follows only scoped, on-foot, non-dart rounds. Its probe reads the
            // live projectile each time and reports false once the round dies.
            if (!_driveByShot && Scoped && !p.dart)
            {
                var followed = p;
                SwingBulletCam.Follow(new SwingBulletCam.Probe((out Vector3 at, out Vector3 v) => { at = followed.pos; v = followed.vel; return followed.alive; }),
                    aimCamera ? Vector3.Distance(aimCamera.transform.position, AimPoint) : 999f);
            }
            p.trailMat.color = p.isSniper ? sniperTracerColor : tracerColor;
            p.trail.widthMultiplier = p.isSniper ? sniperTracerWidth : tracerWidth;
            p.noDrop = false;
            p.showTrail = true;
            SwingGunFX.SlugFor(p.slug, p.weapon);
            if (p.dart)
            {
                if (p.slug != null) p.slug.localScale = Vector3.zero;   // the streak is the thing he sees
                p.trailMat.color = DartStreak;
                p.trail.widthMultiplier = 0.006f;
                // The dart model is created once per pooled entry and reused on later shots.
                if (p.dartT == null)
                {
                    p.dartT = SwingGunProp.DartRound();
                    if (p.dartT != null) p.dartT.gameObject.hideFlags = HideFlags.DontSave;
                }
                if (p.dartT != null) { p.dartT.SetPositionAndRotation(p.origin, Quaternion.LookRotation(firedDir)); p.dartT.gameObject.SetActive(true); SwingReplay.Adopt(p.dartT.gameObject); }
            }
            else if (p.dartT != null) p.dartT.gameObject.SetActive(false);
            SwingReplay.Touch(p.slug);
        }
        /// Add one projectile from outside this gun, through the same projectile pool.
        public void FireExternal(Vector3 from, Vector3 vel, float range, float damage, float force,
            float up, float holeScale, Color tracer, float width, bool tracerShown, bool noDrop,
            float streak = 0f, bool quiet = false)
        {
            Projectile p = null;
            for (int i = 0; i < _projectiles.Count; i++) if (!_projectiles[i].alive) { p = _projectiles[i]; break; }
            if (p == null) { p = new Projectile(); _projectiles.Add(p); }

            p.alive = true;
            p.pos = from;
            p.origin = from;
            p.vel = vel;
            // Lifetime is range over speed, with speed floored at 1, plus 0.2 s.
            p.life = range / Mathf.Max(1f, vel.magnitude) + 0.2f;
            p.damage = damage;
            p.force = force;
            p.up = up;
            p.radius = hitRadius;
            p.holeScale = holeScale;
            p.isSniper = false;
            // External rounds are tagged as rifle rounds and carry SwingAircraft.Flown as their
            // own jet.
            p.weapon = Weapon.Rifle;
            p.lastCar = null;
            p.ownJet = SwingAircraft.Flown;
            p.dart = false;
            if (p.dartT != null) p.dartT.gameObject.SetActive(false);
            p.noDrop = noDrop;
            p.showTrail = tracerShown;
            p.wide = width;
            p.streak = streak;
            p.quiet = quiet;
            EnsureProjectileTrail(p);
            // The slug is hidden when noDrop is set; otherwise it is drawn at a small fixed scale.
            if (p.slug != null) { p.slug.localScale = noDrop ? Vector3.zero : new Vector3(0.02f, 0.045f, 0.02f); SwingReplay.Touch(p.slug); }
            p.trailMat.color = tracer;
            p.trail.widthMultiplier = width;
            if (!tracerShown) p.trail.enabled = false;
        }
        /// <summary>
        /// Maps a weapon to its glass-crack round. Rifle, Dart and any other weapon get the rifle
        /// round.
        /// </summary>
        static SwingGlassCracks.Round RoundOf(Weapon w) =>
            w == Weapon.Shotgun ? SwingGlassCracks.Round.Pellet
            : w == Weapon.Sniper ? SwingGlassCracks.Round.Sniper
            : w == Weapon.Pistol ? SwingGlassCracks.Round.Pistol
            : SwingGlassCracks.Round.Rifle;

        public static bool QuietRound { get; private set; }
        /// <summary>
        /// The finally block clears QuietRound after each step, even if the step throws.
        /// </summary>
        void StepProjectiles(float dt) { try { StepProjectilesQuietly(dt); } finally { QuietRound = false; } }
    }
}
