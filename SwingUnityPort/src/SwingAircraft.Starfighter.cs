/*
 * Runs the assisted, arcade-style flight mode of an aircraft, plus its camera, HUD and re-entry
 * glow. StepArcade is the per-step core: it eases yaw, pitch and roll toward the aim angles and
 * builds a commanded velocity from cruise, boost, strafe and lift. It reshapes that command for
 * takeoff, landing and minimum height, limits how fast velocity may change along and across the
 * nose, applies keep-out pushes, then hands off to Ground and Collide before moving. The blends
 * and readings it leaves in fields (boost and drift strength, roll, height above ground, gear) are
 * what ArcadeCamera, SpeedLines, ArcadeGui, ArcadeStatus and ArcadeAsks read. Plasma uses HeatAt
 * for remote aircraft and builds its cup mesh and fade texture once, in static caches shared by
 * every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingAircraft : MonoBehaviour
    {
        // -------------------------------------------------------------- Starfighter · assisted flight --

        void StepArcade(float dt)
        {
            // Only the flown body takes controls.
            bool auto = Flown != this;
            // A body that is not the flown one gets all inputs zeroed and stop held, so its cruise
            // decays to zero at 600 per second and its boost blends out while the rest of the step
            // still runs.
            if (auto) { _sfThr = 0f; _sfSide = 0f; _sfLift = 0f; _sfRollIn = 0f; _sfBoost = false; _sfDrift = false; _sfStop = true; }

            // Assisted flight: the airframe eases toward the aim vector, so wild mouse jumps and
            // keyboard steps become smooth, bounded turns.
            _onGroundWas = _onGround;
            // This is the speed at the start of the step; later checks re-read _vel.magnitude
            // because velocity changes in between.
            float spd  = _vel.magnitude;
            // In this mode _alpha and _g are pinned to 0 and 1 on every step.
            _alpha = 0f;
            _mach  = spd / 340f;
            _g     = 1f;
            // The cap is in degrees per second, since each rate is multiplied by dt below. With
            // SfTurnMax 90 and SfTurn 1 it is 90, or 126 once drift is past half strength.
            float turnRate = SfTurnMax * SfTurn * (_sfDriftK > 0.5f ? 1.4f : 1f);
            // The yaw rate is proportional to the shortest signed gap, so 350 toward 10 counts as
            // +20. A 30 degree gap with SfTurn 1 asks for 150 and is clamped to the cap.
            float dYaw   = Mathf.Clamp(Mathf.DeltaAngle(_sfYaw,   _sfAimYaw)   * 5f * SfTurn, -turnRate, turnRate);
            // Pitch needs no wrap handling because it stays within ±85; its cap is 80% of the yaw
            // cap.
            float dPitch = Mathf.Clamp((_sfAimPitch - _sfPitch) * 5f * SfTurn, -turnRate * 0.8f, turnRate * 0.8f);
            // On the ground the pitch aim is ignored, pitch levels out at AssistBrake degrees per
            // second, and yaw turns at half rate.
            if (_onGround) { dPitch = 0f; _sfPitch = Mathf.MoveTowards(_sfPitch, 0f, AssistBrake * dt); dYaw *= 0.5f; }
            _sfYaw   = Mathf.Repeat(_sfYaw + dYaw * dt, 360f);
            _sfPitch = Mathf.Clamp(_sfPitch + dPitch * dt, -85f, 85f);

            // Level when grounded; yaw itself banks like any plane.
            float targetBank = _onGround ? 0f : Mathf.Clamp(dYaw / 110f, -1f, 1f) * SfBank * (1f + 0.35f * _sfDriftK);
            // The 0.05 deadzone keeps stick noise from overriding auto-bank. DeltaAngle(0, x)
            // wraps the result into ±180, so a held roll spins continuously without the value
            // growing.
            if (Mathf.Abs(_sfRollIn) > 0.05f && !_onGround) {
                // Manual bank takes over: the keys roll the airframe.
                _sfRoll = Mathf.DeltaAngle(0f, _sfRoll + _sfRollIn * SfTurnMax * dt);
            } else {
                float gap = Mathf.DeltaAngle(_sfRoll, targetBank);
                // The levelling rate grows with the gap: 45 + 3·gap, times SfLevel. A 60 degree
                // gap levels at 225 degrees per second, and the rate slows near the target.
                _sfRoll = Mathf.MoveTowardsAngle(_sfRoll, targetBank, (45f + 3f * Mathf.Abs(gap)) * SfLevel * dt);
            }

            // Barrel roll: spins the airframe once about its nose, with the flight vector
            // unchanged (the roll is cosmetic).
            float barrel = 0f;
            // A negative value means idle. Progress rises by dt/0.6, so one roll lasts 0.6 s. On
            // finishing, the value resets to -1 and that step shows no extra roll. SmoothStep
            // eases the spin in and out, and _sfBarrelDir's sign picks the direction.
            if (_sfBarrel >= 0f) {
                _sfBarrel += dt / 0.6f;
                if (_sfBarrel >= 1f) { _sfBarrel = -1f; }
                else { barrel = _sfBarrelDir * 360f * Mathf.SmoothStep(0f, 1f, _sfBarrel); }
            }
            // Only _rot carries the roll. fwd ignores roll, right uses yaw alone and up is world
            // up, so strafing and lift stay level whatever the bank.
            _rot = Quaternion.Euler(-_sfPitch, _sfYaw, -(_sfRoll + barrel));
            Vector3 fwd = Quaternion.Euler(-_sfPitch, _sfYaw, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, _sfYaw, 0f) * Vector3.right;
            Vector3 up = Vector3.up;
            // Holding stop drains cruise at 600 per second. Throttle adds 70 forward or 90 reverse
            // per unit, scaled by 1 + |cruise|/120, so at cruise 120 the rate doubles. The result
            // is clamped to -20..SfCruise.
            if (_sfStop) {
                _sfCruise = Mathf.MoveTowards(_sfCruise, 0f, 600f * dt);
            } else if (Mathf.Abs(_sfThr) > 0.01f) {
                _sfCruise = Mathf.Clamp(_sfCruise + _sfThr * (_sfThr > 0f ? 70f : 90f) * SfAccel
                    * (1f + Mathf.Abs(_sfCruise) / 120f) * dt, -20f, SfCruise);
            }
            // Boost builds at 2.2 per second and fades at 1.4. Stop cancels the boost target, and
            // drift can only build in the air.
            _sfBoostK = Mathf.MoveTowards(_sfBoostK, (_sfBoost && !_sfStop) ? 1f : 0f, dt * (_sfBoost ? 2.2f : 1.4f));
            _sfDriftK = Mathf.MoveTowards(_sfDriftK, (_sfDrift && !_onGround) ? 1f : 0f, dt * 4f);
            // Boost pulls the target from cruise toward SfCruise·SfBoost. The Max keeps boost from
            // ever lowering speed. With cruise 100, SfCruise 150, SfBoost 2 and a blend of 0.5,
            // the target is 200.
            float target = Mathf.Max(_sfCruise, Mathf.Lerp(_sfCruise, SfCruise * SfBoost, _sfBoostK));
            if (SwingSpaceShip.InZone(_pos)) target = Mathf.Min(target, 90f);
            _hold = target;
            // cmd is the wanted velocity: forward speed, plus sideways strafe, plus lift at 85% of
            // the strafe scale.
            Vector3 cmd = fwd * target + right * (_sfSide * SfStrafe) + up * (_sfLift * SfStrafe * 0.85f);

            // Height above the ground (or the sea, when it's nearer).
            _sfOverSolid = Physics.Raycast(_pos, Vector3.down, out var gH, PilotMakeIn, Env, QueryTriggerInteraction.Ignore);
            float agl = _sfOverSolid ? gH.distance - rig.wheelDrop : 999f;
            // Water that is closer than ground replaces it and clears _sfOverSolid, so gear-auto
            // and landing never treat the sea as a surface.
            if (!SwingSpace.InSpace && Sea()) {
                float aglWater = (_pos.y - rig.wheelDrop) - (SeaLevel + SwingOcean.HeightAt(_pos.x, _pos.z));
                if (aglWater < agl) { agl = aglWater; _sfOverSolid = false; }
            }
            _sfAgl = agl;
            // The gear uses hysteresis. It drops when grounded, or when slow and low over solid
            // ground below 35. It rises only when speed or height passes 60. In between it keeps
            // its state, so it does not flicker.
            if (_sfGearAuto) {
                if (_onGround || (spd < 35f && agl < 35f && _sfOverSolid)) _gearDown = true;
                else if (spd > 60f || agl > 60f) _gearDown = false;
            }
            // On the ground, a climb command over 0.5 or any forward target over 1 arms a 3 s
            // takeoff window.
            if (_onGround) {
                // Any climb or forward command lifts off.
                if (cmd.y > 0.5f || target > 1f) _sfTakeoff = 3.0f;
            }
            // The window closes early once the jet is 3.5 above ground.
            if (_sfTakeoff > 0f) _sfTakeoff = agl >= 3.5f ? 0f : _sfTakeoff - dt;
            bool landing = _gearDown && _sfOverSolid && agl < SfLand && _sfTakeoff <= 0f;
            // During takeoff, horizontal command is capped at 6 and the climb is at least 6. A
            // target of 150 therefore leaves the slab at 6 forward and 6 up.
            if (_sfTakeoff > 0f) {
                // Off the slab: forward only (straight off the nose, no drag-slide) and rising.
                cmd.y = 0f;
                cmd = Vector3.ClampMagnitude(cmd, 6f);
                cmd.y = Mathf.Max(6f, _sfLift * SfStrafe);
            } else if (landing) {
                // Sink rate is limited to 1 + 0.45·height, so at height 10 the descent is at most
                // 5.5. Near the ground, when slow and without lift input, at least 1.2 down is
                // forced so the jet settles.
                cmd.y = Mathf.Max(cmd.y, -(1f + agl * 0.45f));
                if (agl < 1.6f && spd < 4f && _sfLift <= 0f) cmd.y = Mathf.Min(cmd.y, -1.2f);
            } else if (agl < AssistFloor) {
                cmd.y = Mathf.Max(cmd.y, (AssistFloor - agl) * 2f);
            }

            // The count is reset before the field calls, and the push-back loop reads only the
            // first _fieldCount entries of _fieldN and _fieldA.
            _fieldCount = 0;
            Vector3 vN = spd > 1f ? _vel / spd : Vector3.zero;
            float cmdM = cmd.magnitude;
            // Directions are set only above a magnitude of 1; near rest they stay zero and the
            // matching field check is skipped.
            Vector3 cN = cmdM > 1f ? cmd / cmdM : Vector3.zero;
            float hot = Mathf.Max(spd, cmdM);
            if (vN != Vector3.zero)                              FieldAlong(vN, hot, ref cmd, landing);
            // The command direction gets its own check only when it leans more than about 10
            // degrees off the motion (cos 10° ≈ 0.985).
            if (cN != Vector3.zero && Vector3.Dot(cN, vN) < 0.985f) FieldAlong(cN, hot, ref cmd, landing);
            if (!_onGround && _sfTakeoff <= 0f)                  FieldBeside(ref cmd, landing);

            // Along the nose you accelerate or brake; sideways the air grips. The stop key
            // brakes hard on both.
            Vector3 dv = cmd - _vel;
            // The velocity change is split along the nose and across it. With SfAccel 1, no boost
            // and dt 0.02, one step can add 0.9 forward or remove 1.1.
            float along = Vector3.Dot(dv, fwd);
            Vector3 lat = dv - fwd * along;
            float accelCap = (45f + 75f * _sfBoostK) * SfAccel;
            float brake    = _sfStop ? SfTurnMax * SfStop : 55f * SfAccel;
            // Drift cuts lateral grip from 70·SfGrip down to 6, which lets the jet slide sideways;
            // stop uses the same hard rate on both axes.
            float airBrake = _sfStop ? SfTurnMax * SfStop : Mathf.Lerp(70f * SfGrip, 6f, _sfDriftK);
            along = Mathf.Clamp(along, -brake * dt, accelCap * dt);
            lat   = Vector3.ClampMagnitude(lat, airBrake * dt);
            _vel += fwd * along + lat;

            // Keep-out fields are hard boundaries: no command, boost or knife-turn pushes through
            // one, and whatever you're still carrying when you reach it gets stopped there — a
            // resting jet stalls, a moving one slides along the boundary until it opens a gap.
            for (int fIx = 0; fIx < _fieldCount; fIx++) {
                // _fieldA is the closing speed allowed into each field; only the excess is pushed
                // back. With dt 0.02 and an excess of 10, the push is max(1.2, 1.13) = 1.2, while
                // an excess of 0.5 is removed entirely.
                float seen = -Vector3.Dot(_vel, _fieldN[fIx]) - _fieldA[fIx];
                if (seen <= 0f) continue;
                // The push out is the closing speed that's left, at least 60 per second,
                // with an exponential tail so you stop at the boundary, never inside it.
                _vel += _fieldN[fIx] * Mathf.Min(seen, Mathf.Max(60f * dt, seen * (1f - Mathf.Exp(-6f * dt))));
                _fieldAt = Time.time;
            }

            // Gravity is scaled only while SwingSpace is active.
            float G = 9.81f * (SwingSpace.Active ? SwingSpace.GravityScale : 1f);
            Vector3 body = _rot * Vector3.up;
            // Ground receives the body's up axis and the speed after this step's velocity change.
            Ground(dt, fwd, body, _vel.magnitude, G);

            // If Ground switched the jet to Wreck, the step ends without moving it.
            if (_mode == Mode.Wreck) return;

            // Landed: settle onto the ground leveled, and stop the instant you touch down so any
            // downward energy from a hard landing doesn't skate you along.
            if (_onGround) { _sfRoll = Mathf.MoveTowards(_sfRoll, 0f, 60f * dt); if (!_onGroundWas) _sfCruise = Mathf.Min(_sfCruise, 0f); }

            Vector3 next = _pos + _vel * dt;
            // When Collide reports a hit, the position is not advanced this step.
            if (Collide(next, _vel.magnitude)) return;
            _pos = next;
        }

        bool ArcadeTouch(RaycastHit hit, float into)
        {
            // Contacts harder than SfSlam return false; every softer contact returns true, whether
            // or not effects play.
            if (into > SfSlam) return false;
            // Removing the normal part of velocity leaves the slide along the surface.
            Vector3 slide = _vel - hit.normal * Vector3.Dot(_vel, hit.normal);
            float slideSpd = slide.magnitude + into;
            // Effects are rate-limited to one burst per 0.06 s and need a combined slide and
            // impact speed above 4.
            if (slideSpd > 4f && Time.time - _sfScrapeAt > 0.06f) {
                _sfScrapeAt = Time.time;
                // The spark count is a quarter of that speed, clamped to 3..14, so 40 gives 10.
                // Each ember flies against the slide, off the surface, with random scatter.
                int show = Mathf.Clamp(Mathf.RoundToInt(slideSpd * 0.25f), 3, 14);
                SwingFire.Sparks(hit.point, show, Mathf.Clamp(slideSpd * 0.25f, 3f, 12f));
                for (int bolt = 0; bolt < show; bolt++)
                    SwingFire.EmberAt(hit.point, -slide * UnityEngine.Random.Range(0.2f, 0.6f)
                        + hit.normal * UnityEngine.Random.Range(1f, 4f) + UnityEngine.Random.insideUnitSphere * 3f);
                // Sound and shake play only for the flown aircraft; volume is 0.3 + speed/60,
                // capped at 1.
                if (Flown == this) {
                    SwingSfx.Sea("hull_scrape", hit.point, Mathf.Clamp01(0.3f + slideSpd / 60f), 25f);
                    Shake(Mathf.Clamp01(0.15f + into / 30f));
                }
            }
            return true;
        }

        // Chase cam: orbits behind the aim point at a distance that grows with speed, sphere-casts so
        // the camera never clips into terrain, banks with the airframe, and stretches the FOV.
        bool ArcadeCamera(Camera cam, float dt)
        {
            var tf = cam.transform;
            Vector3 p = transform.position;
            // View 1 is the cockpit. The camera sits at rig.eye with a slight shake, and the FOV
            // eases toward 74 plus a boost widening. The exp smoothing keeps easing independent of
            // frame rate.
            if (_view == 1) {
                _shake = Mathf.MoveTowards(_shake, 0f, dt * 1.6f);
                tf.position = transform.TransformPoint(rig.eye) + UnityEngine.Random.insideUnitSphere * (_shake * 0.03f);
                tf.rotation = transform.rotation;
                cam.nearClipPlane = 0.01f;
                cam.fieldOfView += (74f + _sfBoostK * 10f * SfFov - cam.fieldOfView) * (1f - Mathf.Exp(-dt * 3f));
                SpeedLines(cam, dt);
                return true;
            }
            Vector3 aim = Quaternion.Euler(-_sfAimPitch, _sfAimYaw, 0f) * Vector3.forward;
            float spd = _vel.magnitude;
            // With rig.length 10, SfCamDist 1, speed 200 and no boost, the distance is 16.5 + 2 =
            // 18.5.
            float dist = (rig.length * 0.95f + 7f) * SfCamDist + spd * 0.01f + _sfBoostK * 5f;
            Vector3 desired = -aim * dist + Vector3.up * (rig.length * 0.18f + 1.6f);
            // When the sphere cast hits, the camera stops 0.3 short of the hit, but never nearer
            // than AssistFloor.
            if (Physics.SphereCast(p, 0.5f, desired.normalized, out var hit, desired.magnitude, Env,
                QueryTriggerInteraction.Ignore))
                desired = desired.normalized * Mathf.Max(AssistFloor, hit.distance - 0.3f);
            // The first frame snaps to the offset; after that, each frame closes about 14% of the
            // gap at 60 fps.
            if (!_sfCamHas) { _sfCamOff = desired; _sfCamHas = true; }
            _sfCamOff = Vector3.Lerp(_sfCamOff, desired, 1f - Mathf.Exp(-dt * 9f));
            _shake = Mathf.MoveTowards(_shake, 0f, dt * 1.6f);
            Vector3 jitter = UnityEngine.Random.insideUnitSphere * (_shake * 0.25f + _sfBoostK * 0.04f);
            tf.position = p + _sfCamOff + jitter;
            Vector3 lookAt = p + aim * 70f + Vector3.up * (rig.length * 0.06f);
            // The horizon tilts by only 12% of the airframe's roll, about the aim axis.
            Vector3 up = Quaternion.AngleAxis(-_sfRoll * 0.12f, aim) * Vector3.up;
            tf.rotation = Quaternion.LookRotation(lookAt - tf.position, up);
            cam.nearClipPlane = 0.3f;
            // FOV adds up to 6 as speed nears PilotMakeIn, plus up to 16·SfFov while boosting.
            float baseFov = 62f + Mathf.Clamp01(spd / PilotMakeIn) * 6f + _sfBoostK * 16f * SfFov;
            cam.fieldOfView += (baseFov - cam.fieldOfView) * (1f - Mathf.Exp(-dt * 4f));
            SpeedLines(cam, dt);
            return true;
        }

        // GUI-space position of the flown aircraft's aim point while in space; false when nothing
        // is flown, it is not in space, or the aim lies behind the camera.
        public static bool SpaceSight(Camera cam, out Vector2 gui)
        {
            gui = default;
            SwingAircraft a = Flown;
            if (a == null || !a._space || cam == null) return false;
            Vector3 aim = Quaternion.Euler(-a._sfAimPitch, a._sfAimYaw, 0f) * Vector3.forward;
            // Projecting a point 2000 along the aim from the camera treats the aim as a direction.
            // GUI y runs downward, hence the flip.
            Vector3 sp = cam.WorldToScreenPoint(cam.transform.position + aim * 2000f);
            if (sp.z <= 0f) return false;
            gui = new Vector2(sp.x, Screen.height - sp.y);
            return true;
        }

        // HUD: aim ring, nose cross and flight-path marker (OnGUI context).
        bool ArcadeGui(Camera cam)
        {
            // The aim ring and velocity marker are projected from the camera, so they show
            // directions; the nose cross is projected from the aircraft.
            Vector3 from = cam.transform.position;

            // Aim ring, unless the reticle is already showing.
            Vector3 aim = Quaternion.Euler(-_sfAimPitch, _sfAimYaw, 0f) * Vector3.forward;
            Vector3 ap = cam.WorldToScreenPoint(from + aim * 2000f);
            if (ap.z > 0f && !SwingReticle.Shown) Ring(new Vector2(ap.x, Screen.height - ap.y), 16f, new Color(1, 1, 1, 0.75f));

            Vector3 nose = transform.position + Quaternion.Euler(-_sfPitch, _sfYaw, 0f) * Vector3.forward * 2000f;
            Vector3 np = cam.WorldToScreenPoint(nose);
            if (np.z > 0f) {
                Vector2 n = new Vector2(np.x, Screen.height - np.y);
                Line(n + new Vector2(-7, 0), n + new Vector2(7, 0), Green);
                Line(n + new Vector2(0, -7), n + new Vector2(0, 7), Green);
            }
            // Below a speed of 8, the velocity marker is left out.
            if (_vel.magnitude > 8f) {
                Vector3 vp = cam.WorldToScreenPoint(from + _vel.normalized * 2000f);
                if (vp.z > 0f) Ring(new Vector2(vp.x, Screen.height - vp.y), 5f, new Color(Green.r, Green.g, Green.b, 0.6f));
            }
            return true;
        }

        // A pill is only worth showing while it's doing something.
        void ArcadeStatus(Color ink) {
            // At most one pill is posted, all under the same key, in priority order: boost, drift,
            // stop, hover. When none applies, nothing is posted.
            if (_sfBoostK > 0.3f)       SwingHud.Status("jet.boost", "BOOST", "ON",     SwingUI.GoodC, 17);
            else if (_sfDriftK > 0.3f)  SwingHud.Status("jet.boost", "DRIFT", "ON",     ink, 17);
            else if (_sfStop)           SwingHud.Status("jet.boost", "STOP",  _vel.magnitude < 1.5f ? "HOLDING" : "BRAKING", ink, 17);
            else if (!_onGround && _vel.magnitude < 1.5f) SwingHud.Status("jet.boost", "HOVER", "HOLDING", ink, 17);    // parked in the air
        }

        // Control hints for assisted flight.
        void ArcadeAsks(ref int n, SwingAsk leave)
        {
            // Each call appends twelve hints and advances n by twelve, so _asks needs that many
            // free slots from n. leave goes sixth.
            _asks[n++] = SwingAsk.Tilt(SwingBtn.RS, Vector2.zero, "MOUSE", "STEER");
            _asks[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.up,
                "W / S", "SPEED");
            _asks[n++] = SwingAsk.Hold(SwingBtn.RB, "R", _vel.magnitude < 1.5f ? "HOLD STILL" : "STOP", -1f);

            // The set-down wording uses the same gear and height test that StepArcade uses for
            // landing.
            _asks[n++] = SwingAsk.Either(SwingBtn.RT, SwingBtn.LT, "SPACE", "CTRL",
                _gearDown && _sfAgl < SfLand ? "UP / SET DOWN" : "UP / DOWN", SwingGesture.Press);
            _asks[n++] = SwingAsk.Hold(SwingBtn.A, "SHIFT",
                "BOOST", -1f);
            _asks[n++] = leave;

            _asks[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.right, "A / D", "SLIDE");
            _asks[n++] = SwingAsk.Hold(SwingBtn.LB, "ALT", "DRIFT", -1f);
            _asks[n++] = SwingAsk.Either(SwingBtn.DPadLeft, SwingBtn.DPadRight, "Q", "E",
                "ROLL · TWICE: BARREL ROLL", SwingGesture.Press);
            _asks[n++] = SwingAsk.Press(SwingBtn.X, "LEFT CLICK", "LASERS");
            _asks[n++] = SwingAsk.Press(SwingBtn.B, "RIGHT CLICK", "MISSILE");
            _asks[n++] = SwingAsk.Press(SwingBtn.Back, "C", "CAMERA");
        }

        // Warp streaks: while boosting or flying fast, streaks spawn in a ring ahead of the camera
        // and stream back past it in world space, fading out over ~0.35 s.
        void SpeedLines(Camera cam, float dt)
        {
            float spdL = _vel.magnitude;
            // Speed alone gives at most 0.6, ramping between 220 and 420, so 320 gives 0.3; boost
            // can reach 1.
            float fast = Mathf.Max(_sfBoostK, Mathf.InverseLerp(220f, 420f, spdL) * 0.6f);
            if (fast < 0.05f) return;
            // The system is built once and kept across scene loads. Emission is off, so only the
            // Emit calls below spawn streaks, and alpha fades in by a quarter of life and out by
            // the end.
            if (_sfLines == null) {
                var go = new GameObject("~StarfighterSpeedLines");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _sfLines = go.AddComponent<ParticleSystem>();
                _sfLines.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m = _sfLines.main;
                m.loop = false; m.playOnAwake = false; m.maxParticles = 600;
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.startSpeed = 0f; m.gravityModifier = 0f;
                var e = _sfLines.emission; e.enabled = false;
                var sh = _sfLines.shape; sh.enabled = false;
                var col = _sfLines.colorOverLifetime; col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                             new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
                col.color = grad;
                var rend = go.GetComponent<ParticleSystemRenderer>();
                rend.renderMode = ParticleSystemRenderMode.Stretch;
                rend.velocityScale = 0.025f; rend.lengthScale = 1f;
                Shader addsh = Shader.Find("Swing/Additive") ?? Shader.Find("Sprites/Default");
                rend.sharedMaterial = new Material(addsh) { name = "StarfighterSpeedLines", color = new Color(0.85f, 0.92f, 1f, 0.35f) };
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                _sfLines.Play();
            }
            Transform ct = cam.transform;
            // The extra 60 toward the camera's back keeps streaks passing the camera even at low
            // speed.
            Vector3 back = -_vel - ct.forward * 60f;
            // The random term rounds fractional counts fairly: with fast 0.3 at 60 fps, 1.3 plus a
            // random value yields 1 or 2.
            int n = Mathf.RoundToInt(fast * 260f * dt + UnityEngine.Random.value);
            for (int i = 0; i < n; i++) {
                // The normalized direction places streaks on a ring 5..18 from the view axis,
                // leaving the centre clear.
                Vector2 sp = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(5f, 18f);
                _sfEp.position = ct.position + ct.forward * UnityEngine.Random.Range(35f, 80f) + ct.right * sp.x + ct.up * sp.y;
                _sfEp.velocity = back * UnityEngine.Random.Range(0.9f, 1.2f);
                _sfEp.startSize = UnityEngine.Random.Range(0.05f, 0.12f);
                _sfEp.startLifetime = UnityEngine.Random.Range(0.25f, 0.45f);
                _sfEp.startColor = new Color(1f, 1f, 1f, fast);
                _sfLines.Emit(_sfEp, 1);
            }
        }

        // Re-entry glow: an additive plasma cup trailing the airframe while the band's heat is up.
        void Plasma()
        {
            bool local = Flown == this;
            // The flown aircraft uses SwingSpace.Heat; every other aircraft computes its own heat
            // from its position and velocity.
            float heat = local ? SwingSpace.Heat : HeatAt(_pos, _vel);
            if (heat < 0.02f || _mode == Mode.Wreck) {
                if (_plasma != null && _plasma.gameObject.activeSelf) _plasma.gameObject.SetActive(false);
                return;
            }
            if (_plasma == null) {
                var go = new GameObject("Plasma");
                // The glow is parented beside the aircraft rather than under it, and its world
                // pose is set on each call below.
                go.transform.SetParent(transform.parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = PlasmaCup();
                var mr = go.AddComponent<MeshRenderer>();
                Shader sh = Shader.Find("Swing/Additive") ?? Shader.Find("Sprites/Default");
                _plasmaMat = new Material(sh) { name = "ReentryPlasma", mainTexture = PlasmaFade() };
                // Culling is turned off when the shader exposes it, so the inside of the cup
                // renders.
                if (_plasmaMat.HasProperty("_CullMode")) _plasmaMat.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
                mr.sharedMaterial = _plasmaMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                _plasma = go.transform;
            }
            if (!_plasma.gameObject.activeSelf) _plasma.gameObject.SetActive(true);
            // Wraps the airframe, trailing behind its own motion.
            Vector3 back = _vel.sqrMagnitude > 1f ? _vel.normalized : transform.forward;
            // The cup's apex sits ahead along the velocity, and LookRotation(-back) opens it
            // backward over the airframe.
            _plasma.SetPositionAndRotation(transform.position + back * (rig.length * 0.42f + 1.2f),
                                           Quaternion.LookRotation(-back));
            _plasma.localScale = new Vector3(rig.span * 0.62f, rig.span * 0.5f, rig.length * 0.95f) * (0.9f + 0.15f * heat);
            // The product of two sines keeps the flicker between 0.7 and 1.0.
            float flk = 0.85f + 0.15f * Mathf.Sin(Time.time * 41f) * Mathf.Sin(Time.time * 23f);
            // The colour moves from orange toward pale yellow as heat rises, and alpha follows
            // heat.
            Color c = Color.Lerp(new Color(1f, 0.42f, 0.14f), new Color(1f, 0.86f, 0.62f), heat);
            c.a = Mathf.Clamp01(heat * 0.95f) * flk;
            _plasmaMat.color = c;
        }

        // The band's heat from any point+velocity — remote flyers glow too.
        public static float HeatAt(Vector3 p, Vector3 v)
        {
            float alt = SwingSpace.Alt(p);
            // The band ramps in over altitude 2000..2350, holds, then ramps out over 2700..3050.
            // Speed ramps over 70..220, cut to 20% when vertical speed is under 5. At altitude
            // 2500, speed 145 and vertical speed 10, heat is 0.5.
            float inBand = Mathf.InverseLerp(2000f, 2350f, alt) * (1f - Mathf.InverseLerp(2700f, 3050f, alt));
            float speed = Mathf.InverseLerp(70f, 220f, v.magnitude) * (Mathf.Abs(v.y) > 5f ? 1f : 0.2f);
            return SwingSpace.Active ? inBand * speed : 0f;
        }

        static Mesh PlasmaCup()
        {
            // The mesh is cached in a static, so every aircraft shares one.
            if (_cup != null) return _cup;
            // Open cup with its apex at the origin, opening along +z: 24 meridians × 10 rings.
            const int M = 24, R = 10;
            // Each ring repeats its first vertex at m = M, so u can reach 1 without wrapping
            // across the seam.
            var vs = new Vector3[(R + 1) * (M + 1)];
            var uv = new Vector2[vs.Length];
            var tris = new int[R * M * 6];
            for (int r = 0; r <= R; r++) {
                for (int m = 0; m <= M; m++) {
                    float t = r / (float)R, a = m * Mathf.PI * 2f / M;
                    float rad = Mathf.Sqrt(t);                                    // rounder nose, not pointy
                    vs[r * (M + 1) + m] = new Vector3(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad, t);
                    uv[r * (M + 1) + m] = new Vector2(m / (float)M, t);
                }
            }
            int ti = 0;
            for (int r = 0; r < R; r++) for (int m = 0; m < M; m++) {
                // a, b, c and d are the quad's corners on this ring and the next; two triangles
                // per quad give R·M·6 indices.
                int a = r * (M + 1) + m, b = a + 1, c = a + (M + 1) + 1, d = a + (M + 1);
                tris[ti++] = a; tris[ti++] = d; tris[ti++] = b;
                tris[ti++] = b; tris[ti++] = d; tris[ti++] = c;
            }
            _cup = new Mesh { name = "ReentryCup", vertices = vs, uv = uv, triangles = tris };
            _cup.RecalculateBounds();
            return _cup;
        }
        // Procedural falloff along the cup; the RGB comes from the material colour.
        static Texture2D PlasmaFade()
        {
            // The texture is cached and shared; only its 64 rows vary, matching the cup's v = t.
            if (_cupFade != null) return _cupFade;
            var t = new Texture2D(4, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "ReentryFade" };
            _cupFade = t;
            var px = new Color[4 * 64];
            for (int i = 0; i < 64; i++) {
                float f = i / 63f;     // 0 at the apex
                // Bright at the nose, a long faint tail back toward the cabin.
                float a = Mathf.Pow(1f - f, 1.6f) * (0.55f + 0.45f * Mathf.Exp(-f * 10f));
                for (int k = 0; k < 4; k++) px[i * 4 + k] = new Color(1f, 1f, 1f, a);
            }
            _cupFade.SetPixels(px); _cupFade.Apply();
            return _cupFade;
        }

        public int cat = -1;
        public string label = "";

        // ---- private fields ---------------------------------------------------------------------
        float _gearK = 1f;
        float _g = 1f;
        bool _gearDown = true;
        bool _assist = true;
        Quaternion _homeLocalRot = Quaternion.identity;
        float _fieldAt = -9f;             // last time a keep-out field pushed this jet back
        readonly Vector3[] _fieldN = new Vector3[5];    // the keep-out fields holding back THIS step
        /// <summary>
        /// For each entry in _fieldN, the matching entry here is the closing speed into that field
        /// that is allowed before push-back applies.
        /// </summary>
        readonly float[] _fieldA = new float[5];
        int _ktN = int.MinValue, _ftN = int.MinValue, _thrN = int.MinValue,
            _gN = int.MinValue;
        readonly List<MeshFilter> _panels = new List<MeshFilter>(8);
        float _struckAt = -9f;
        float _laserS0 = -1f;
        readonly List<Renderer> _laserHid = new List<Renderer>(8);
        readonly List<GameObject> _laserStubs = new List<GameObject>(4);
        int _laserSide = 1;
        int _gunSide = 1;
        int _pylon = 1;
        float _sfBarrel = -1f;            // barrel roll: 0→1 progress, <0 = idle
        /// <summary>
        /// Starting at -9 lets the first scrape fire immediately.
        /// </summary>
        float _sfScrapeAt = -9f;          // last hull scrape effect
        /// <summary>
        /// 999 matches the value StepArcade uses when the ground probe misses.
        /// </summary>
        float _sfAgl = 999f;
        /// <summary>
        /// While true, StepArcade raises and lowers the gear by speed and height.
        /// </summary>
        bool _sfGearAuto = true;
    }
}
