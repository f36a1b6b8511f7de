/*
 * Runs the final dam fight against the man as a beat machine driven by StepDamEnding each frame,
 * keyed on lastBeat, with Last resetting the shared beatAge timer on every transition. He is first
 * worn down on the dish until guardDamage reaches BreakGuard. A cutscene then introduces a live
 * field that charges the player, and a timed aim beat lets the charge be fired back at him. A hit
 * launches him onto the dam ledge and plays a loss cutscene, after which the player must pick him
 * up and throw him to the sharks. Effects are built on demand under _set and torn down by
 * ClearStrikeWarning or timed Destroy calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, SwingLockOn.IThing
    {
        /// <summary>
        /// Stages his defeat after the beam hit. Shot start times chain as start plus length
        /// (0+3=3, 3+2.8=5.8, 5.8+2.6=8.4), so the film runs to 12.2s and the 9s line ends inside
        /// the last shot. The hand lambdas are re-evaluated each time they are called, so they
        /// track moving bones.
        /// </summary>
        void PlayDamLoss(Vector3 me)
        {
            // Enters Beg before the film; StepDamEnding returns early while SwingCutscene.Playing,
            // so the beat only advances once the film ends.
            Last(LastBeat.Beg);
            damMan.Knock(Vector3.zero, false);
            Vector3 face = damMan.Feet + Vector3.up * 1.6f;
            Vector3 front = FlatDir(me - damMan.Feet);
            Vector3 sightLine = (front + RightOf(front) * 0.65f).normalized;
            Vector3 myLook = _motor.transform.forward + _motor.transform.right * 0.7f;
            Func<Vector3> hisHand = () => DamHand(damMan.Rig, face - Vector3.up * 0.4f);
            Func<Vector3> myHand = () => DamHand(_hisRig, _motor.transform.position + Vector3.up);
            // He reaches toward the player's hand from the start; the 4.2s cue drops the reach and
            // turns his gaze to his own hand.
            damMan.Reach(myHand, 0.4f);
            var shots = new List<SwingCutscene.Shot>
            {
                DamDetail(0, 3, () => damMan.Body, sightLine * 4.2f + Vector3.up * 0.8f, 48, "BACK ON HIS FEET"),
                DamDetail(3, 2.8f, hisHand, sightLine * 1.5f + Vector3.up * 0.26f, 37, "THE EMPTY HAND"),
                DamDetail(5.8f, 2.6f, myHand, myLook.normalized * 1.45f + Vector3.up * 0.35f, 37, "THE SAME LIGHT"),
                DamDetail(8.4f, 3.8f, () => face, sightLine * 2.2f, 41, "HE UNDERSTANDS"),
            };
            var cues = new List<SwingCutscene.Cue>
            {
                new SwingCutscene.Cue { at = 1, act = () => damMan.RiseAfterKnock(DamLedge, YawOf(front)) },
                new SwingCutscene.Cue { at = 2.6f, act = () => damMan.HandsUp(true, 0.25f) },
                new SwingCutscene.Cue { at = 4.2f, act = () => { damMan.HandsUp(false, 0.7f); damMan.Reach(null, 0.4f);
                    damMan.LookAt(hisHand, 0f, 75f); } },
                new SwingCutscene.Cue { at = 6.2f, act = () => {
                    SwingFx.Zap(myHand(), Vector3.up, 0.22f); SwingRumble.Pulse(0.18f, 0.35f, 0.14f); } },
                new SwingCutscene.Cue { at = 8.4f, act = () => damMan.LookAt(_motor.transform, 0f, 75f) },
            };
            var lines = new List<SwingCutscene.Line>
            {
                new SwingCutscene.Line { at = 9, len = 2.8f, who = Who, text = "My power… it’s gone." },
            };
            // The finish callback restates the end pose the cues build up, and sets beatAge to 2.5
            // so the Beg beat's 2.5s wait is already met and his plea plays on the next step.
            _film = SwingCutscene.Play("THE LAST STRIKE", shots, cues, lines, () => face,
                () => { _film = null; damMan.RiseAfterKnock(DamLedge, YawOf(front));
                        damMan.Reach(null, 0.4f); damMan.LookAt(_motor.transform, 0f, 75f);
                        damMan.HandsUp(true, 0.8f); beatAge = 2.5f; });
        }
        /// <summary>
        /// Places the strike point 7 units past the hole along the flat direction away from the
        /// receiver switch, lifted slightly above it.
        /// </summary>
        static Vector3 StrikePoint(Vector3 hole) { var inward = FlatDir(hole - SwingDam.ReceiverSwitch); return hole + inward * 7f + Vector3.up * 1.0888889f; }

        /// <summary>
        /// True while the carry/throw input or the left mouse button is down; the Core beat samples
        /// it into webHeld as the Return beat begins.
        /// </summary>
        bool BeamTriggerHeld() => (_motor.input && _motor.input.CarryThrowHeld) ||
                                  (Mouse.current != null && Mouse.current.leftButton.isPressed);
        /// <summary>
        /// Adds the gamepad right trigger, counted on the frame it is pressed or while its value
        /// exceeds triggerSense.
        /// </summary>
        bool FinishTrigger() => BeamTriggerHeld() || Gamepad.current?.rightTrigger is var t && t != null &&
            (t.wasPressedThisFrame || t.ReadValue() > _motor.input.triggerSense);

        /// <summary>
        /// Moves him into view for the field phase: his forms are ended, any combo is cancelled,
        /// any beasts are sent off, and he hovers 7 units beyond the strike point (away from the
        /// hole) and 9 up, facing the player.
        /// </summary>
        void PresentDamFighter(Vector3 hole, Vector3 strike, Vector3 me)
        {
            EndDamForms();
            damCombo = -1;
            if (damAnimals) { SwingApexBeasts.SendOff(true); damAnimals = false; }
            suspendedAt = strike + FlatDir(strike - hole) * 7 + Vector3.up * 9;
            damMan.Ride(suspendedAt, YawOf(me - suspendedAt));
            damMan.Show(true);
            damMan.LookAt(_motor.transform, 0, 75);
        }
        /// <summary>
        /// Snaps the camera rig so his chest sits at the aim reticle's screen height instead of at
        /// screen centre. With height 0.66 and a 60° field of view, (2·0.66−1)·tan 30° ≈ 0.185
        /// gives about 10.5° of pitch offset.
        /// </summary>
        void FrameBeamTarget(Vector3 me)
        {
            var aim = damMan.Chest - (me + Vector3.up * HoleBank);
            var rig = Camera.main ? Camera.main.GetComponent<SwingCameraRig>() : null;
            if (!rig) rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig && Camera.main)
            {
                float height = _motor.webs ? _motor.webs.aimViewportY : .66f;
                float pitch = Mathf.Atan((2f * height - 1f) * Mathf.Tan(Camera.main.fieldOfView * .5f * Mathf.Deg2Rad)) * Mathf.Rad2Deg;
                rig.SnapLook(YawOf(aim), Mathf.Atan2(aim.y, Flat(aim)) * Mathf.Rad2Deg - pitch);
            }
            // Records whether the trigger is already down, so the Aim beat needs a fresh press
            // rather than firing from a held trigger.
            triggerWasHeld = FinishTrigger();
        }

        /// <summary>
        /// Builds a blue line renderer under _set. The per-renderer property block tints it without
        /// changing the shared lamp material, setting the same colour under several common shader
        /// property names.
        /// </summary>
        LineRenderer ElectricLine(string label, int points, float width, bool loop = false)
        {
            var line = new GameObject(label).AddComponent<LineRenderer>();
            line.transform.SetParent(_set, true);
            line.sharedMaterial = SwingSubwayTrain.LampMaterial;
            var block = new MaterialPropertyBlock();
            block.SetTexture("_MainTex", Texture2D.whiteTexture);
            block.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            block.SetColor("_EmissionColor", ReceiverBlue * 2f);
            block.SetColor("_Color", ReceiverBlue * 2f);
            block.SetColor("_BaseColor", ReceiverBlue * 2f);
            line.SetPropertyBlock(block);
            line.startColor = line.endColor = ReceiverBlue;
            line.widthMultiplier = width; line.positionCount = points; line.loop = loop;
            return line;
        }
        /// <summary>
        /// Runs the field phase each frame. The first call, when fieldRing is null, creates the
        /// ring, bolt and light and restarts beatAge. Later calls animate them and fill or drain
        /// fieldCharge, which is kept between calls.
        /// </summary>
        void StepField(Vector3 hole, Vector3 me, float dt)
        {
            var strike = StrikePoint(hole);
            if (!fieldRing)
            {
                PresentDamFighter(hole, strike, me);
                beatAge = 0f;
                fieldRing = ElectricLine("Receiver charge area", 48, 0.12f, true);
                // 48 points at 7.5° steps close the full circle. Each point's height rises with
                // r²/45 from the hole, so one 9 units out sits 1.8 + 0.13 above the hole.
                for (int i = 0; i < 48; i++)
                {
                    var p = strike + Quaternion.Euler(0, i * 7.5f, 0) * Vector3.forward * FieldRadius;
                    float r = Flat(p - hole); p.y = hole.y + r * r / 45f + 0.13f; fieldRing.SetPosition(i, p);
                }
                fieldBolt = ElectricLine("Receiver current", 19, 0.19f);
                strikeWarning = new GameObject("Lit receiver field").AddComponent<Light>();
                strikeWarning.transform.SetParent(_set, true);
                strikeWarning.transform.position = strike + Vector3.up;
                strikeWarning.color = ReceiverBlue; strikeWarning.range = 11f;
                SwingSfx.SceneTake("turn_alarm_tone", 1, strike, 1, 45);
            }
            // The jitter radius is 0.45·sin(πu), zero at both ends and largest at the middle, so
            // the bolt stays pinned to the dish web point and the strike.
            for (int i = 0; i < fieldBolt.positionCount; i++)
            {
                float u = i / (fieldBolt.positionCount - 1f);
                fieldBolt.SetPosition(i, Vector3.Lerp(SwingDam.DishWebPoint, strike, u) +
                    UnityEngine.Random.insideUnitSphere * (0.45f * Mathf.Sin(Mathf.PI * u)));
            }
            strikeWarning.intensity = 5f + Mathf.Sin(Time.time * 8f);
            // Inside means within FieldRadius horizontally and less than 3.5 vertically. The
            // charge moves by dt/FillSeconds per frame either way, so a full fill takes
            // FillSeconds of standing inside and leaving drains it at the same rate.
            var fromStrike = me - strike; bool inField = Flat(fromStrike) <= FieldRadius && Mathf.Abs(fromStrike.y) < 3.5f;
            fieldCharge = Mathf.MoveTowards(fieldCharge, inField ? 1 : 0, dt / FillSeconds);
            SwingMarker.Post(strike, inField ? "CHARGING" : "MOVE HERE", SwingMarker.Kind.Place, "LIVE CURRENT", true);
            SwingMarker.Post(damMan.Chest, Who, SwingMarker.Kind.Target, null, true);
            SwingJobs.Objective(inField
                ? "ABSORB THE CURRENT   " + Mathf.RoundToInt(fieldCharge * 100f) + "%"
                : "MOVE INTO THE BLUE CURRENT");
            if (fieldCharge > 0f) GlowOnPlayer(me, fieldCharge * .55f);
            else if (chargeAura) chargeAura.Clear();
            // A full charge ends the field, points the camera at him and starts the Aim beat with
            // its hold timer at zero.
            if (fieldCharge >= 1f)
            {
                ClearStrikeWarning();
                FrameBeamTarget(me);
                heldAge = 0f; SwingRumble.Slam(); Last(LastBeat.Aim);
            }
            else if (beatAge >= 9f && !inField) ResetField();
        }
        /// <summary>
        /// Draws a glow on the player's body by placing particles at the player's bones each call
        /// rather than emitting them. Nothing happens until the player's rig is built.
        /// </summary>
        void GlowOnPlayer(Vector3 feet, float amount)
        {
            if (!_hisRig || !_hisRig.RigBuilt) return;
            if (!chargeAura)
            {
                auraBones = new[] { _hisRig.BoneHead, _hisRig.BoneUpperBody, _hisRig.BoneRoot,
                    _hisRig.BoneShoulderL, _hisRig.BoneElbowL, _hisRig.BoneWristL,
                    _hisRig.BoneShoulderR, _hisRig.BoneElbowR, _hisRig.BoneWristR,
                    _hisRig.BoneHipL, _hisRig.BoneKneeL, _hisRig.BoneAnkleL,
                    _hisRig.BoneHipR, _hisRig.BoneKneeR, _hisRig.BoneAnkleR };
                // One particle slot per listed bone. Emission is disabled, and maxParticles
                // matches the slot count, so only SetParticles fills the system.
                auraParticles = new ParticleSystem.Particle[auraBones.Length];
                chargeAura = new GameObject("Receiver body glow").AddComponent<ParticleSystem>();
                chargeAura.transform.SetParent(_set, true);
                chargeAura.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var em = chargeAura.emission; em.enabled = false;
                var main = chargeAura.main; main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = auraParticles.Length;
                var renderer = chargeAura.GetComponent<ParticleSystemRenderer>();
                auraMaterial = SwingFx.GlowMat("receiver aura", 2.6f, 8f);
                renderer.sharedMaterial = auraMaterial; renderer.maxParticleSize = 1;
                chargeAura.Play();
            }
            chargeAura.transform.position = feet + Vector3.up;
            var color = new Color(.12f, .55f, 1, Mathf.Lerp(.12f, .58f, amount));
            // n counts only bones that exist, so missing bones leave no gaps in the written range.
            int n = 0;
            foreach (var b in auraBones)
                if (b)
                {
                    ref var p = ref auraParticles[n++];
                    p.position = b.position; p.startColor = color;
                    float size = b == _hisRig.BoneUpperBody || b == _hisRig.BoneRoot ? 1.6f : .92f;
                    p.startSize = size * Mathf.Lerp(.8f, 1.35f, amount);
                    // A one-second lifetime means the glow fades out on its own if calls stop.
                    p.remainingLifetime = p.startLifetime = 1f;
                }
            chargeAura.SetParticles(auraParticles, n);
        }
        /// <summary>
        /// Adds to guardDamage the life the current form lost since the last call, but only when
        /// the player landed the last hit. The first form found in eagle, croc, ape, cat, snake
        /// order is the one tracked.
        /// </summary>
        void CountFormHits()
        {
            var body = damEagle?.gore;
            if (body == null) body = damCroc?.body ?? damApe?.Body ?? (damCat ? damCat.Gore : damSnake ? damSnake.Body : null);
            // Switching forms restarts the baseline at lifeMax. A form with lifeMax 100 first read
            // at life 80 after the player's hit adds 20; healing adds nothing because of the
            // Max(0, …).
            if (body != trackedForm) { trackedForm = body; previousFormLife = body != null ? body.lifeMax : 0; }
            if (body == null) return;
            if (body.LastHitByHim) guardDamage += Mathf.Max(0, previousFormLife - body.life);
            previousFormLife = body.life;
        }
        /// <summary>
        /// Plays a short cutscene of the dish discharging into the strike point. The flag is set
        /// first, so the next steps after the film go to StepField instead of counting hits.
        /// </summary>
        void IntroduceField(Vector3 hole)
        {
            fieldIntroduced = true;
            Vector3 strike = StrikePoint(hole), tip = SwingDam.DishWebPoint, side = RightOf(FlatDir(strike - hole));
            var shots = new List<SwingCutscene.Shot>
            {
                Shot(0, 1.7f, strike + side * 7 + Vector3.up * 4, strike + side * 6 + Vector3.up * 3,
                    Vector3.Lerp(strike, tip, .33f), 56, "THE RECEIVER DISCHARGES", .012f),
            };
            var cues = new List<SwingCutscene.Cue>
            {
                new SwingCutscene.Cue { at = .2f, act = () => DamBolt(tip, strike, true, true) },
                new SwingCutscene.Cue { at = .85f, act = () => DamBolt(tip, strike, false, true) },
            };
            _film = SwingCutscene.Play("THE LIVE DISH", shots, cues, null, () => strike, () => _film = null);
        }
        /// <summary>
        /// Sends the fight back to the Charge beat and starts a new combo. While damCombo is not
        /// negative, the field is not stepped again.
        /// </summary>
        void ResetField() { EndDamAim(); Last(LastBeat.Charge); StartDamCombo(); }
        /// <summary>
        /// Destroys the ring, bolt and light and nulls their fields, which lets the next StepField
        /// rebuild them.
        /// </summary>
        void ClearStrikeWarning()
        {
            if (fieldRing) Destroy(fieldRing.gameObject);
            if (fieldBolt) Destroy(fieldBolt.gameObject);
            if (strikeWarning) Destroy(strikeWarning.gameObject);
            fieldRing = null; fieldBolt = null; strikeWarning = null;
        }
        /// <summary>
        /// Cutaway into the receiver chamber: one bolt strikes at 0.12s, then at 0.30s a flash
        /// light lasts 0.8s and bolts run from the core to every arc point.
        /// </summary>
        void ReceiverCutaway()
        {
            SwingDam.ShowReceiverInterior(1.8f);
            var core = SwingDam.LightBottom;
            var place = core + new Vector3(6f, 3f, -7f);
            var shots = new List<SwingCutscene.Shot>
            {
                Shot(0, 1.65f, place, place + Vector3.forward * 0.65f, core + Vector3.up * 2f,
                    62, "THE RECEIVER WAKES", 0.015f),
            };
            var cues = new List<SwingCutscene.Cue>
            {
                new SwingCutscene.Cue { at = .12f, act = () => DamBolt(SwingDam.LightTop, core, true, true) },
                new SwingCutscene.Cue { at = .30f, act = () => {
                    var flash = new GameObject("Receiver chamber flash").AddComponent<Light>();
                    flash.transform.SetParent(_set, true);
                    flash.transform.position = core + Vector3.up * 2f;
                    flash.color = new Color(.6f, .8f, 1f);
                    flash.range = 30f; flash.intensity = 8f;
                    Destroy(flash.gameObject, .8f);
                    foreach (var endpoint in SwingDam.ArcPoints) DamBolt(core, endpoint, false, true);
                } }
            };
            _film = SwingCutscene.Play("INSIDE THE RECEIVER", shots, cues, null, () => core, () => _film = null);
        }
        /// <summary>
        /// Tears down the whole ending, then starts it again, passing true.
        /// </summary>
        void RetryDamEnding()
        {
            ClearDamEnding();
            StartDamEnding(true);
        }
        void Last(LastBeat next) { lastBeat = next; beatAge = 0; }
        /// <summary>
        /// Advances the ending one frame. Nothing runs while he is missing, the player is dead, a
        /// retry is under way or any cutscene plays, so beat timers pause during films.
        /// </summary>
        void StepDamEnding(Vector3 me, float dt)
        {
            if (!damMan || SwingPlayerDamage.Dead || SwingJobs.Retrying || SwingCutscene.Playing) return;
            beatAge += dt;
            var strike = SwingDam.LightTop;
            // Core beat: the player must be within 15 of the core and no more than 5 above it.
            // Firing an electric hand whose aim point lands within 4 of the core, slamming within
            // 6 of it, or interacting at the socket powers the receiver.
            if (lastBeat == LastBeat.Core)
            {
                Vector3 socket = SwingDam.ReceiverSocket, core = SwingDam.LightBottom;
                bool near = Vector3.Distance(me, core) < 15f && me.y < core.y + 5f;
                SwingMarker.Post(socket, "RECEIVER CORE", SwingMarker.Kind.Place);
                SwingJobs.Objective("DROP INTO THE CHAMBER AND ELECTRIFY THE CORE");
                bool fired = false;
                if (near && damArc && SwingAbilityWheel.ElectricEnabled)
                {
                    for (int hand = 0; hand < 2; hand++)
                        if (damArc.FireAnim(hand == 0) > 0 && Vector3.Distance(damArc.AimPoint(hand == 0), core) < 4)
                            fired = true;
                    fired |= damArc.SlamAnim > 0 && Vector3.Distance(me, core) < 6;
                }
                // Socket distance is measured from one unit above the feet, about chest height.
                if (near && Vector3.Distance(me + Vector3.up, socket) < 2.8f)
                {
                    SwingHud.Prompt(SwingAsk.Press(SwingBtn.Y, "T", "ENERGIZE THE CORE"), SwingHud.Pri.Mission);
                    if (_motor.input && _motor.input.InteractPressed)
                    {
                        _motor.input.ConsumeInteract();
                        fired = true;
                    }
                }
                if (fired)
                {
                    DamBolt(socket, core, true, true);
                    foreach (var endpoint in SwingDam.ArcPoints) DamBolt(core, endpoint, false, true);
                    SwingRumble.Slam();
                    receiverPowered = true;
                    // Opens the Return beat, making the dish lockable for the web pull.
                    webHeld = BeamTriggerHeld();
                    SwingLockOn.Things.Add(dishExit);
                    Last(LastBeat.Return);
                }
                return;
            }
            // Return beat: ends once the player is at least HoleBank above the strike height and
            // within 18 of it horizontally. A web still attached to the dish is released and
            // locked, and the player is pushed outward and up off the line.
            if (lastBeat == LastBeat.Return)
            {
                StepDishWeb();
                SwingMarker.Post(dishExit.LockPoint, "DISH", SwingMarker.Kind.Story);
                SwingJobs.Objective("WEB UP TO THE DISH");
                SwingHud.Prompt(SwingAsk.Press(SwingBtn.RT, "LEFT CLICK", "WEB TO DISH"), SwingHud.Pri.Mission);
                if (me.y >= strike.y + HoleBank
                    && Vector3.ProjectOnPlane(me - strike, Vector3.up).magnitude < 18f)
                {
                    var webs = _motor.webs;
                    if (webs && webs.OnDishLine)
                    {
                        webs.Release(webs.rightHand);
                        webs.rightHand.fireLock = true;
                        var outward = FlatDir(strike - SwingDam.ReceiverSwitch);
                        _rb.linearVelocity = outward * 5f + Vector3.up * 3f;
                    }
                    EndDishPull();
                    Last(LastBeat.Charge);
                    StartDamCombo();
                }
                return;
            }
            // Dam and Charge share his movement and attack timing. In Charge, hits are counted
            // until the guard breaks, which happens only between combos. Once the field is
            // introduced, each frame between combos goes to StepField.
            if (lastBeat == LastBeat.Dam || lastBeat == LastBeat.Charge)
            {
                if (lastBeat == LastBeat.Charge && !fieldIntroduced) CountFormHits();
                if (lastBeat == LastBeat.Charge && damCombo < 0 && !fieldIntroduced && guardDamage >= BreakGuard)
                {
                    IntroduceField(strike);
                    return;
                }
                if (lastBeat == LastBeat.Charge && fieldIntroduced && damCombo < 0)
                {
                    StepField(strike, me, dt);
                    return;
                }
                // During a stagger he is neither moved nor re-aimed.
                if (Time.time < staggerUntil) return;
                if (damCombo < 0 && Time.time >= nextAttack) StartDamCombo();
                var pos = damCombo >= 0 ? DamComboStep(strike, dt, me) : damMan.Feet;
                damMan.Ride(pos, YawOf(me - pos));
                damMan.LookAt(_motor.transform, 0, 75);
                // Dam beat: coming within 3 horizontally of the opening, and no lower than 7 below
                // it, drops the fight and sends the player to the Core beat.
                if (lastBeat == LastBeat.Dam)
                {
                    SwingJobs.Objective("DROP THROUGH THE DISH INTO THE RECEIVER");
                    SwingMarker.Post(strike, "DISH OPENING", SwingMarker.Kind.Place);
                    if (Vector3.ProjectOnPlane(me - strike, Vector3.up).magnitude < 3f && me.y > strike.y - 7)
                    {
                        EndDamForms();
                        damCombo = -1;
                        damMan.Show(true);
                        if (damAnimals) { SwingApexBeasts.SendOff(true); damAnimals = false; }
                        SwingDam.CapAperture(false);
                        Last(LastBeat.Core);
                    }
                }
                else
                    SwingJobs.Objective(fieldIntroduced ? "FIGHT ON THE DISH"
                        : "WEAR HIM DOWN   " + Mathf.Min(100, Mathf.FloorToInt(guardDamage * 100 / BreakGuard)) + "%");
                return;
            }
            // Aim beat: checks whether the reticle ray passes near his chest and waits for a fresh
            // trigger press within 6 seconds.
            if (lastBeat == LastBeat.Aim)
            {
                var cam = Camera.main; if (!cam || dt <= 0 || (_motor.input && _motor.input.MenuOpen)) return;
                var gun = _motor.GetComponent<SwingGunner>();
                // Uses the drawn reticle's viewport point if there is one; otherwise horizontal
                // centre at the gunner's crosshair height or 0.66.
                Vector2 view; Vector2 uiPoint = SwingReticle.DrawnAt(out view) ? view : new Vector2(0.5f, gun ? gun.CrosshairViewportY : 0.66f);
                var ray = cam.ViewportPointToRay(uiPoint);
                var chest = damMan.Chest;
                // The distance is the chest's depth along the ray, and the cross product gives its
                // miss distance from the ray. The allowed miss is max(1.25, 0.2·depth): 4 units at
                // depth 20, 1.25 at depth 5.
                var origin = chest - ray.origin;
                var distance = Vector3.Dot(origin, ray.direction);
                bool onTarget = distance > 0 && Vector3.Cross(origin, ray.direction).magnitude <
                    Mathf.Max(1.25f, distance * 0.2f);
                SwingMarker.Post(chest, Who, SwingMarker.Kind.Target, onTarget ? "ON TARGET" : null, true);
                SwingJobs.Objective("REDIRECT THE BLUE BEAM   "
                    + Mathf.CeilToInt(Mathf.Max(0, 6f - heldAge)) + "s TO OVERLOAD");
                SwingHud.Prompt(SwingAsk.Press(SwingBtn.RT, "LEFT CLICK", "FIRE THE BEAM"), SwingHud.Pri.Mission);
                // The glow ramps from 0.55 to 1 over the 6-second window.
                heldAge += dt;
                GlowOnPlayer(me, 0.55f + 0.45f * Mathf.Clamp01(heldAge / 6f));
                bool pull = FinishTrigger();
                // Only the frame the trigger goes from up to down counts as a shot; triggerWasHeld
                // carries the previous frame's state.
                bool pulled = pull && !triggerWasHeld;
                triggerWasHeld = pull;
                if (!pulled)
                {
                    // Holding past 6s without a shot overloads: the field resets and the player
                    // takes 1 damage.
                    if (heldAge >= 6f)
                    {
                        SwingFx.Zap(me + Vector3.up, Vector3.up, 1);
                        ResetField();
                        SwingPlayerDamage.Hurt(_motor, 1, "receiver overload");
                    }
                    return;
                }
                var hand = DamHand(_hisRig, me + Vector3.up);
                EndDamAim();
                // A miss still fires the beam along the ray at least 20 units out, steps
                // attackIndex through 0, 1 and 2, and returns to the Charge beat.
                if (!onTarget)
                {
                    FireReceiverBeam(hand, ray.GetPoint(Mathf.Max(20f, distance)));
                    attackIndex = (attackIndex + 1) % 3; Last(LastBeat.Charge); StartDamCombo(); return;
                }
                if (damAnimals) { SwingApexBeasts.SendOff(true); damAnimals = false; }
                FireReceiverBeam(hand, chest);
                SwingRumble.Slam();
                _motor.GetComponent<SwingPlayerCombatState>()?.AddShake(1f);
                damMan.Seize(1, .05f); damMan.Jolt(1); strikeFrom = damMan.Feet; SwingFinalVillain.Award(_hero ? SwingFinalVillain.Who.Colonel : SwingFinalVillain.Who.SharkMan); Last(LastBeat.Struck);
                return;
            }
            // Struck beat: carries him from strikeFrom to DamLedge over 2.4s. Horizontal motion
            // eases out as 1−(1−u)². Height stays at the start level until u = 0.5, then blends in
            // on a squared curve, with a sine hop of up to 9 on top. At u = 0.5 he is 9 above
            // strikeFrom.y; at u = 1 he is exactly on the ledge.
            if (lastBeat == LastBeat.Struck)
            {
                float u = Mathf.Clamp01(beatAge / 2.4f), eased = 1 - (1 - u) * (1 - u);
                var launch = Vector3.Lerp(strikeFrom, DamLedge, eased); float urgent = Mathf.InverseLerp(.5f, 1, u);
                launch.y = Mathf.Lerp(strikeFrom.y, DamLedge.y, urgent * urgent) + Mathf.Sin(u * Mathf.PI) * 9f;
                damMan.Ride(launch, YawOf(me - DamLedge));
                if (u >= 1)
                {
                    damMan.Seize(0, .25f);
                    PlayDamLoss(me);
                }
                return;
            }
            // Beg beat: after 2.5s he pleads, and the Lift beat waits 3.3s, the length of that
            // subtitle.
            if (lastBeat == LastBeat.Beg)
            {
                if (beatAge < 2.5f) return;
                SwingSubtitle.Say(Who, "No, no, no. Please, please don’t hurt me.", 3.3f, false);
                Last(LastBeat.Lift);
                return;
            }
            // Lift and Throw: pickup is allowed from here on. Once carried, the beat becomes
            // Throw. A heaved or downed man is offered to the shark, and the Sharks beat starts
            // only if the shark accepts him.
            if (lastBeat == LastBeat.Lift || lastBeat == LastBeat.Throw)
            {
                if (lastBeat == LastBeat.Lift && beatAge < 3.3f) return;
                damMan.noPickUp = false;
                SwingJobs.Objective(damMan.Carried ? "THROW HIM TO THE SHARKS" : "PICK HIM UP ON THE DAM LEDGE");
                if (damMan.Carried)
                {
                    Last(LastBeat.Throw);
                    SwingHud.Prompt(SwingAsk.Together(SwingBtn.LT, SwingBtn.RT, "RIGHT CLICK", "LEFT CLICK", "THROW HIM TO THE SHARKS"), SwingHud.Pri.Mission);
                }
                else if (damMan.Heaved || damMan.Down)
                {
                    if (SwingShark.TakeEndingActor(damMan, HoldDamEnding))
                    {
                        sharkTaken = true;
                        Last(LastBeat.Sharks);
                    }
                }
                else
                {
                    SwingMarker.Post(damMan.Chest, "THE MAN", SwingMarker.Kind.Place);
                    SwingHud.Prompt(SwingAsk.Press(SwingBtn.Y, "T", "PICK HIM UP"), SwingHud.Pri.Mission);
                }
                return;
            }
            // Reached in the Sharks beat: once the shark is free again and no film is playing, the
            // throw objective returns.
            if (sharkTaken && SwingShark.Free && !_film)
            {
                sharkTaken = false;
                Last(LastBeat.Throw);
            }
        }

        /// <summary>
        /// Draws a straight beam for 0.35s from the player's hand to the target, with a zap effect
        /// and sound at the target.
        /// </summary>
        void FireReceiverBeam(Vector3 hand, Vector3 target)
        {
            var line = ElectricLine("Redirected blue beam", 2, 0.36f);
            line.SetPosition(0, hand); line.SetPosition(1, target);
            SwingFx.Zap(target, Vector3.up, 1f); SwingSfx.Zap(target, true);
            Destroy(line.gameObject, .35f);
        }
    }
}
