/*
 * Decides when the giant drops into a physics-driven tumble, and feeds that tumble its blows and
 * stumbles. BuildAirSpecs supplies tuning keyed by form name. AirRagLate runs each frame: while an
 * air ragdoll `_ar` exists, it steers it, hands it to the swim, or ends it; otherwise it tracks
 * takeoff, peak and height above ground, and starts one through AirBegin. Outside knocks (Knocked,
 * TakeKnock) and stumbles (AirStumbledStatic) reach AirKnock and AirStumbled through the static
 * instance `_it`. AirMeasureStand keeps `_arStand` current on the ground, and AirRagAir later uses
 * it to judge whether the ragdoll is still high.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Swing;
using Swing.UnityPort;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        // The air ragdoll's tuning per form.
        static Dictionary<string, SwingRagdollBrain.ActiveSpec> BuildAirSpecs()
        {
            // Keys are form names in upper case. A form with no key here gets no spec from this
            // table.
            var specs = new Dictionary<string, SwingRagdollBrain.ActiveSpec>();
            // Each `.R` call tunes one body role with four numbers and returns the spec, so the
            // calls chain. The `mass` array holds seven shares.
            specs["CAT"] = new SwingRagdollBrain.ActiveSpec
            {
                name = "CAT",
                mass = new[] { 0.23f, 0.16f, 0.12f, 0.12f, 0.18f, 0.14f, 0.05f },
                massRatio = 10f, rightAir = 5.5f, rightGround = 4.5f, headLevel = 0.75f, tailSwing = 1.2f
            }
                .R(SwingRagdollBrain.Role.Root, 1f, 0.9f, 8f, 0f)
                .R(SwingRagdollBrain.Role.Spine, 1f, 0.9f, 8f, 35f)
                .R(SwingRagdollBrain.Role.Neck, 0.75f, 0.9f, 5f, 40f)
                .R(SwingRagdollBrain.Role.Head, 0.5f, 0.85f, 4f, 40f)
                .R(SwingRagdollBrain.Role.Prox, 0.85f, 0.9f, 6f, 0f)
                .R(SwingRagdollBrain.Role.Mid, 0.7f, 0.75f, 5f, 142f)
                .R(SwingRagdollBrain.Role.Dist, 0.6f, 0.8f, 4f, 52f)
                .R(SwingRagdollBrain.Role.Foot, 0.55f, 0.8f, 4f, 0f)
                .R(SwingRagdollBrain.Role.Tail, 0.35f, 0.7f, 2.5f, 50f)
                .R(SwingRagdollBrain.Role.TailTip, 0.25f, 0.7f, 2f, 50f);
            specs["WOLF"] = new SwingRagdollBrain.ActiveSpec
            {
                name = "WOLF",
                mass = new[] { 0.22f, 0.17f, 0.07f, 0.12f, 0.19f, 0.195f, 0.035f },
                massRatio = 7.6f, rightAir = 4.5f, rightGround = 4.2f, headLevel = 0.7f, tailSwing = 0.8f
            }
                .R(SwingRagdollBrain.Role.Root, 1.1f, 0.85f, 8f, 0f)
                .R(SwingRagdollBrain.Role.Spine, 1.22f, 0.85f, 8f, 18f)
                .R(SwingRagdollBrain.Role.Neck, 0.75f, 0.9f, 5f, 35f)
                .R(SwingRagdollBrain.Role.Head, 0.5f, 0.9f, 4f, 35f)
                .R(SwingRagdollBrain.Role.Prox, 0.85f, 0.9f, 6f, 0f)
                .R(SwingRagdollBrain.Role.Mid, 0.75f, 0.58f, 5f, 140f)
                .R(SwingRagdollBrain.Role.Dist, 0.62f, 0.65f, 4f, 45f)
                .R(SwingRagdollBrain.Role.Foot, 0.6f, 0.75f, 4f, 0f)
                .R(SwingRagdollBrain.Role.Tail, 0.45f, 0.7f, 2.5f, 35f)
                .R(SwingRagdollBrain.Role.TailTip, 0.4f, 0.7f, 2f, 35f);
            // BEAR alone sets `standK`, and its tail roles share one setting.
            specs["BEAR"] = new SwingRagdollBrain.ActiveSpec
            {
                name = "BEAR",
                mass = new[] { 0.25f, 0.2f, 0.15f, 0.1f, 0.15f, 0.15f, 0f },
                massRatio = 8f, rightAir = 2.6f, rightGround = 3.2f, standK = 1.1f, headLevel = 0.6f, tailSwing = 0f
            }
                .R(SwingRagdollBrain.Role.Root, 1.05f, 0.9f, 9f, 0f)
                .R(SwingRagdollBrain.Role.Spine, 1.1f, 0.9f, 9f, 22f)
                .R(SwingRagdollBrain.Role.Neck, 0.8f, 0.95f, 6f, 30f)
                .R(SwingRagdollBrain.Role.Head, 0.55f, 0.95f, 5f, 30f)
                .R(SwingRagdollBrain.Role.Prox, 0.95f, 0.95f, 10f, 0f)
                .R(SwingRagdollBrain.Role.Mid, 0.75f, 0.87f, 6f, 135f)
                .R(SwingRagdollBrain.Role.Dist, 0.65f, 0.82f, 5f, 50f)
                .R(SwingRagdollBrain.Role.Foot, 0.6f, 0.8f, 5f, 0f)
                .R(SwingRagdollBrain.Role.Tail, 1.4f, 1f, 6f, 8f)
                .R(SwingRagdollBrain.Role.TailTip, 1.4f, 1f, 6f, 8f);
            // ELEPHANT alone sets `stiff`, `downMost`, `riseMost` and a Snout role on top of the
            // usual ten.
            specs["ELEPHANT"] = new SwingRagdollBrain.ActiveSpec
            {
                name = "ELEPHANT",
                mass = new[] { 0.26f, 0.2f, 0.16f, 0.14f, 0.12f, 0.11f, 0.01f },
                massRatio = 10f, stiff = 30f, rightAir = 0.7f, rightGround = 3f, headLevel = 0.3f, tailSwing = 0.6f,
                scramble = 0.5f, downMost = 3f, riseMost = 5f
            }
                .R(SwingRagdollBrain.Role.Root, 1.1f, 0.95f, 7f, 0f)
                .R(SwingRagdollBrain.Role.Spine, 1.15f, 0.95f, 7f, 15f)
                .R(SwingRagdollBrain.Role.Neck, 0.9f, 0.95f, 5f, 20f)
                .R(SwingRagdollBrain.Role.Head, 0.7f, 0.9f, 4f, 25f)
                .R(SwingRagdollBrain.Role.Prox, 1f, 0.95f, 7f, 0f)
                .R(SwingRagdollBrain.Role.Mid, 0.85f, 0.9f, 6f, 110f)
                .R(SwingRagdollBrain.Role.Dist, 0.75f, 0.9f, 5f, 40f)
                .R(SwingRagdollBrain.Role.Foot, 0.7f, 0.9f, 5f, 0f)
                .R(SwingRagdollBrain.Role.Tail, 0.3f, 0.7f, 2f, 60f)
                .R(SwingRagdollBrain.Role.TailTip, 0.2f, 0.7f, 2f, 60f)
                .R(SwingRagdollBrain.Role.Snout, 0.35f, 0.6f, 2.5f, 55f);
            specs["APE"] = new SwingRagdollBrain.ActiveSpec
            {
                name = "APE",
                mass = new[] { 0.3f, 0.2f, 0f, 0.09f, 0.22f, 0.17f, 0.02f },
                massRatio = 9f, rightAir = 3.5f, rightGround = 4f, headLevel = 0.7f, tailSwing = 0.5f
            }
                .R(SwingRagdollBrain.Role.Root, 1f, 0.9f, 8f, 0f)
                .R(SwingRagdollBrain.Role.Spine, 1f, 0.9f, 8f, 40f)
                .R(SwingRagdollBrain.Role.Neck, 0.7f, 0.9f, 5f, 45f)
                .R(SwingRagdollBrain.Role.Head, 0.55f, 0.9f, 4f, 45f)
                .R(SwingRagdollBrain.Role.Prox, 0.85f, 0.9f, 8f, 0f)
                .R(SwingRagdollBrain.Role.Mid, 0.7f, 0.8f, 6f, 150f)
                .R(SwingRagdollBrain.Role.Dist, 0.6f, 0.8f, 5f, 60f)
                .R(SwingRagdollBrain.Role.Foot, 0.55f, 0.8f, 5f, 0f)
                .R(SwingRagdollBrain.Role.Tail, 0.3f, 0.7f, 2f, 60f)
                .R(SwingRagdollBrain.Role.TailTip, 0.25f, 0.7f, 2f, 60f);
            specs["CROCODILE"] = new SwingRagdollBrain.ActiveSpec
            {
                name = "CROCODILE",
                mass = new[] { 0.22f, 0.2f, 0.13f, 0.12f, 0.07f, 0.08f, 0.18f },
                massRatio = 10f, rightAir = 1.6f, rightGround = 2.4f, reach = 0.6f, headLevel = 0.5f, tailSwing = 1f,
                scramble = 0.6f
            }
                .R(SwingRagdollBrain.Role.Root, 1f, 0.9f, 7f, 0f)
                .R(SwingRagdollBrain.Role.Spine, 1f, 0.9f, 7f, 22f)
                .R(SwingRagdollBrain.Role.Neck, 0.8f, 0.9f, 5f, 25f)
                .R(SwingRagdollBrain.Role.Head, 0.6f, 0.9f, 4f, 25f)
                .R(SwingRagdollBrain.Role.Prox, 0.8f, 0.9f, 5f, 0f)
                .R(SwingRagdollBrain.Role.Mid, 0.65f, 0.8f, 4f, 120f)
                .R(SwingRagdollBrain.Role.Dist, 0.55f, 0.8f, 4f, 60f)
                .R(SwingRagdollBrain.Role.Foot, 0.5f, 0.8f, 4f, 0f)
                .R(SwingRagdollBrain.Role.Tail, 0.55f, 0.8f, 3f, 30f)
                .R(SwingRagdollBrain.Role.TailTip, 0.4f, 0.75f, 2.5f, 30f);
            // EAGLE tunes a WingTip role where the legged forms have Dist. It is the only form
            // here with `wings` and `airRecover` set.
            specs["EAGLE"] = new SwingRagdollBrain.ActiveSpec
            {
                name = "EAGLE",
                mass = new[] { 0.32f, 0.18f, 0f, 0.1f, 0.24f, 0.11f, 0.05f },
                massRatio = 9.3f, rightAir = 7f, rightGround = 4f, wings = 1f, airRecover = true, reach = 0.4f,
                headLevel = 0.9f, tailSwing = 0.5f, scramble = 0.3f
            }
                .R(SwingRagdollBrain.Role.Root, 1.2f, 0.95f, 8f, 0f)
                .R(SwingRagdollBrain.Role.Spine, 1.4f, 0.95f, 8f, 8f)
                .R(SwingRagdollBrain.Role.Neck, 0.75f, 0.9f, 5f, 45f)
                .R(SwingRagdollBrain.Role.Head, 0.55f, 0.9f, 4f, 45f)
                .R(SwingRagdollBrain.Role.Prox, 0.9f, 0.85f, 8f, 0f)
                .R(SwingRagdollBrain.Role.Mid, 0.75f, 0.7f, 6f, 120f)
                .R(SwingRagdollBrain.Role.WingTip, 0.65f, 0.7f, 5f, 0f)
                .R(SwingRagdollBrain.Role.Foot, 0.7f, 0.75f, 8f, 0f)
                .R(SwingRagdollBrain.Role.Tail, 0.6f, 0.8f, 3f, 40f)
                .R(SwingRagdollBrain.Role.TailTip, 0.5f, 0.8f, 3f, 40f);
            // MEGALODON sets no `mass` array, has no limb roles, and adds a Fin role. With
            // `noRise` and `thrash` it is the only form tuned that way.
            specs["MEGALODON"] = new SwingRagdollBrain.ActiveSpec
            {
                name = "MEGALODON",
                massRatio = 8f, rightAir = 2.5f, rightGround = 0.8f, reach = 0f, headLevel = 0.2f, tailSwing = 0.5f,
                scramble = 0f, thrash = 1f, noRise = true
            }
                .R(SwingRagdollBrain.Role.Root, 1f, 0.85f, 6f, 0f)
                .R(SwingRagdollBrain.Role.Spine, 0.9f, 0.85f, 6f, 25f)
                .R(SwingRagdollBrain.Role.Head, 0.7f, 0.9f, 4f, 25f)
                .R(SwingRagdollBrain.Role.Neck, 0.7f, 0.9f, 4f, 25f)
                .R(SwingRagdollBrain.Role.Tail, 0.6f, 0.75f, 4f, 35f)
                .R(SwingRagdollBrain.Role.TailTip, 0.5f, 0.75f, 3f, 35f)
                .R(SwingRagdollBrain.Role.Fin, 0.5f, 0.8f, 3f, 0f);
            // SHARK is looked up under its own key but reads the MEGALODON entry.
            specs["SHARK"] = specs["MEGALODON"];
            return specs;
        }

        /// <summary>
        /// True while an air ragdoll is running, except for a water form that has already settled
        /// in the water.
        /// </summary>
        public static bool Tumbling
        {
            get
            {
                // Each link is checked before it is used, so a missing giant or ragdoll reads as
                // false rather than throwing.
                return _it != null && _it._ar != null && _it._ar.Active && !_it.AirWaterDown;
            }
        }

        // The water form's ragdoll has landed (in the water) a while ago.
        bool AirWaterDown
        {
            get
            {
                // Only water forms can count as down this way; land forms always read false.
                if (_ar == null || _form == null || !_form.water) return false;
                var np = _ar.ActiveBrain;
                // "Down" means out of both the Air and Knock phases, with more than 0.3 s passed
                // since the brain's landing time.
                return np != null && np.APhase != SwingRagdollBrain.ActivePhase.Air
                    && np.APhase != SwingRagdollBrain.ActivePhase.Knock
                    && Time.time - np.ALandedAt > 0.3f;
            }
        }

        /// <summary>
        /// Static entry for other systems. It returns whatever AirKnock decides, with `onRb` false.
        /// </summary>
        public static bool Knocked(Vector3 dv, string by)
        {
            return _it != null && _it.AirKnock(dv, by, false);
        }

        public static bool TakeKnock(float dx, float dz, float shove, float up)
        {
            var g = _it;
            // Refuses while there is no giant or body, while the phase is Off, or while the player
            // is dead. Nothing is applied then, and false tells the caller the knock was not
            // taken.
            if (g == null || g._body == null || g._phase == Phase.Off || SwingPlayerDamage.Dead) return false;
            float kg = g.AirKg();
            // Heavier bodies take less of the blow. Anything up to 720 kg gets the full share (80
            // kg: sqrt(1)*3 = 3, clamped to 1; 720 kg: sqrt(1/9)*3 = 1). At 2880 kg the share is
            // 0.5, and it never drops below 0.08.
            float give = Mathf.Clamp(Mathf.Sqrt(80f / Mathf.Max(80f, kg)) * 3f, 0.08f, 1f);
            // Only the upward part of `up` is kept, so a knock can never push the body down.
            var dv = new Vector3(dx * shove, Mathf.Max(0f, up), dz * shove) / U * give;
            // Velocity is added straight to the rigidbody when it is simulated, before AirKnock
            // decides whether to tumble.
            if (g._rb != null && !g._rb.isKinematic) g._rb.linearVelocity += dv;
            g.AirKnock(dv, "a knockdown", true);
            // Returns true once the velocity is applied, even when AirKnock declines to start a
            // ragdoll.
            return true;
        }

        /// <summary>
        /// True for a water form's active ragdoll while it is being knocked, in the air, or just
        /// landed, and for 1.6 s after landing.
        /// </summary>
        bool AirRagHoldsWater
        {
            get
            {
                if (_ar == null || !_ar.Active || _form == null || !_form.water) return false;
                var np = _ar.ActiveBrain;
                if (np == null) return false;
                var ph = np.APhase;
                return ph == SwingRagdollBrain.ActivePhase.Knock
                    || ph == SwingRagdollBrain.ActivePhase.Air || ph == SwingRagdollBrain.ActivePhase.Landed
                    || Time.time - np.ALandedAt < 1.6f;
            }
        }

        /// <summary>
        /// Turns the motor's own airborne flag `air` into what the ragdoll says, whenever a ragdoll
        /// is running.
        /// </summary>
        bool AirRagAir(bool air)
        {
            // For 0.15 s after a ragdoll ends, the remembered `_arEndAir` is returned, so the
            // answer does not flicker as control passes back.
            if ((_ar == null || !_ar.Active) && Time.time - _arEndAt < 0.15f) return _arEndAir;
            if (_ar == null || !_ar.Active) return air;
            var b = _ar.ActiveBrain;
            if (b == null) return air;
            var ph = b.APhase;
            // Uses the measured stand height once AirMeasureStand has run. Before that, it
            // estimates 0.55 of the body height (at least 0.5).
            float std = _arStand > 0f ? _arStand : 0.55f * Mathf.Max(0.5f, _body != null ? _body.Height : 1f);
            // Air and Knock always count as airborne. In other phases the centre of mass must sit
            // above 1.6*std + 0.5; with std 1 that is 2.1.
            return ph == SwingRagdollBrain.ActivePhase.Air || ph == SwingRagdollBrain.ActivePhase.Knock
                || b.AComHeight / U > 1.6f * std + 0.5f;
        }

        bool AirRagHolds
        {
            get { return _ar != null && _ar.Active; }
        }

        /// <summary>
        /// Finds the gore body behind each kind of form body. It returns null for any other kind,
        /// or when the body lacks its inner model.
        /// </summary>
        SwingGoreBody AirGore()
        {
            var cat = _body as CatBody;
            if (cat != null) return cat.Cat != null ? cat.Cat.Gore : null;
            var bb = _body as BeastBody;
            if (bb != null) return bb.Beast != null ? bb.Beast.Gore : null;
            var eb = _body as ElephantBody;
            if (eb != null) return eb.E != null ? eb.E.Gore : null;
            var ap = _body as ApeBody;
            if (ap != null) return ap.Primate != null ? ap.Primate.Body : null;
            var snb = _body as SnakeBody;
            if (snb != null) return snb.Snake != null ? snb.Snake.Body : null;
            var eb2 = _body as EagleBody;
            if (eb2 != null)
            {
                var rg = eb2.Rig;
                if (rg == null || rg.root == null) return null;
                // The eagle's gore is built the first time it is asked for. It is given a Takes
                // test tied to its own death, and a ground probe that scales the point by U and
                // samples from one unit above it.
                if (rg.gore == null) { var gg = rg.MakeGore("his giant eagle"); gg.Takes = () => gg.Dead; gg.GroundAt = q => SwingCityBoxes.GroundHeightAt(q.x * U, q.z * U, (q.y + 1f) * U) / U; }
                return rg.gore;
            }
            var crb = _body as CrocBody;
            if (crb != null)
            {
                var rg = crb.Rig;
                if (rg == null || rg.root == null) return null;
                // The crocodile body is likewise built only when first needed, with the same death
                // test and no ground probe.
                if (rg.body == null) { var gg = rg.MakeBody("his giant crocodile", null); gg.Takes = () => gg.Dead; }
                return rg.body;
            }
            // Sharks use MegaGore rather than a rig's own body.
            if (_body is SharkBody) return MegaGore();
            return null;
        }

        /// <summary>
        /// Body mass in kg, used to scale how much a knock moves the giant.
        /// </summary>
        float AirKg()
        {
            // With no body there is nothing to weigh, so a plain 80 kg is assumed.
            if (_body == null) return 80f;
            // An active ragdoll's plan is preferred. Otherwise AirGore is asked, which may build
            // the eagle or crocodile gore as a side effect.
            var rg = _ar ?? AirGore();
            if (rg != null) return rg.plan.kg;
            float sz = Mathf.Max(0.5f, _body.Height);
            // With no plan, mass grows with the cube of height: height 2 gives 300*8 = 2400 kg,
            // and anything under 0.5 weighs as 0.5 (37.5 kg).
            return 300f * sz * sz * sz;
        }

        /// <summary>
        /// Per-frame driver. It first services a running ragdoll; only when none exists does it
        /// watch for a reason to start one.
        /// </summary>
        void AirRagLate(float dt)
        {
            EnsureAirHooks();
            // The unfit gore retires with its frame (or with the body it was built for).
            if (_mgGore != null && _mgGoreOf != _body && !_mgGore.Active)
            {
                // Releases MegaGore's leftover body once it no longer matches the current form and
                // is idle.
                _mgGore.Dispose();
                _mgGore = null;
                _mgGoreOf = null;
            }
            if (_ar != null)
            {
                // The eagle catches the air again while its ragdoll winds down high above the ground.
                if (_ar.Active && _ar.ActiveEnding && !_arGlide && _body is EagleBody && _rb != null)
                {
                    // `_arGlide` makes this check happen once per ragdoll, even if the height test
                    // fails.
                    _arGlide = true;
                    var bn = _ar.ActiveBrain;
                    // With no brain, 9 is assumed so the eagle still relaunches. Otherwise the
                    // centre of mass must be above 0.6 of the height (at least 1).
                    if ((bn != null ? bn.AComHeight / U : 9f) > 0.6f * Mathf.Max(1f, _body.Height))
                    { Launch(_rb.position, false); Say("eagle catches the air"); }
                }
                // The ragdoll ended on its own. AirEnd gets a reason based on whether the gore
                // body died.
                if (!_ar.Active) { AirEnd(_ar.Dead ? "dead: its body went limp as it was (the gore system's)" : "up again"); return; }
                // A changed body, a phase other than Giant, or a replay ends the ragdoll at once.
                // The flag passed to EndActive is false only while shrinking.
                if (_body != _arBody || _phase != Phase.Giant || SwingReplay.Replaying)
                { _ar.EndActive(_phase != Phase.Shrinking); AirEnd("its form went"); return; }
                // Water hands the body to the swim. The check on ActiveEnding keeps EndActive from
                // being called again on later frames.
                if (Wet || SwingSwim.Holding) { if (!_ar.ActiveEnding) { _ar.EndActive(false); Say("into the water: the swim has it"); } }
                var np = _ar.ActiveBrain;
                if (np != null && !(_body is SharkBody) && !(_body is EagleBody))
                {
                    // Free-roam heading: face where the ragdoll faces while it is upright.
                    var fwd = np.AFwd; fwd.y = 0f;
                    // Only turns when the flattened forward is longer than 0.2 and the ragdoll's
                    // up axis points mostly upward, so a body lying on its side does not spin the
                    // heading.
                    if (fwd.sqrMagnitude > 0.04f && np.AUp.y > 0.3f)
                    {
                        // Yaw in degrees about the vertical, with +z as zero: forward (1,0,0)
                        // gives 90.
                        float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                        _motor.FaceYaw(yaw); _body.Face(yaw);
                    }
                }
                // Start detection is skipped while any ragdoll object exists.
                return;
            }

            // -- watch the current answer to start the air ragdoll --
            bool holds = _body != null && _phase == Phase.Giant
                && !SwingPlayerDamage.Dead && !SwingReplay.Replaying
                && _rb != null && _motor != null;
            // `prevPhase` is the phase seen on the last frame that reached this point. Among other
            // things it catches a form that finished growing in mid-air.
            var prevPhase = _arPhaseWas;
            _arPhaseWas = _phase;
            // Any frame that cannot hold a ragdoll clears the airborne record, so the next fall
            // starts fresh.
            if (!holds) { _arAirborne = false; return; }
            bool grounded = _motor.Grounded;
            var pos = _rb.position;
            var vel = _rb.linearVelocity;
            // Stand height is only sampled on dry ground.
            if (grounded && !Wet) AirMeasureStand();
            // An empty name matches none of the form checks below.
            var dMachine = _form != null ? _form.name : "";
            // Another machine owns the body right now (climbing, vaulting, swimming, hanging, ...).
            bool owned = !(!_motor.Climbing && !_motor.WebWallRunning && !_motor.RunningUpWall && !_motor.WallGathering
                && !_motor.Vaulting && !_motor.Flying && !SwingSwim.Holding && !Wet
                && !_leaping && !_cling && !_wallLunge && !_apeHanging
                && dMachine != "EAGLE"
                && !(dMachine == "MEGALODON" && MegaAirborne && !SwingOcean.IsLand(pos.x * U, pos.z * U))
                && !(dMachine == "APE" && (_apeH[0].state == 1 || _apeH[1].state == 1))
                && !(_body is SnakeBody && Time.time - ((SnakeBody)_body).lastClimbAt < 0.8f));
            // `was` keeps last frame's ownership, so a release from another machine can be seen on
            // the first free frame.
            bool was = _arOwnedWas;
            _arOwnedWas = owned;
            if (grounded || owned)
            {
                _arAirborne = false;
                // On ground that no other machine owns, CarsIntoIt gets its turn.
                if (!owned) CarsIntoIt(dt);
                return;
            }
            if (!_arAirborne)
            {
                // First airborne frame: takeoff and peak both start at the current height.
                _arAirborne = true;
                _arTakeoffY = pos.y;
                _arTopY = pos.y;
                _arAirFor = 0f;
                // An upward carry, a pounce, or a release from another machine counts as a launch.
                _arLaunched = (vel.y > RoomHeadroom || _pouncing) || was;
            }
            // Time aloft and peak height keep updating for every airborne frame.
            _arAirFor += dt;
            _arTopY = Mathf.Max(_arTopY, pos.y);
            float h = Mathf.Max(BwFat, _body.Height);
            // Height above the ground under the body. The probe starts half a unit above the
            // position, and the result is scaled by U going in and out.
            float above = pos.y - SwingCityBoxes.GroundHeightAt(pos.x * U, pos.z * U, (pos.y + 0.5f) * U) / U;
            var armed = Phase.Growing;
            // A form that was still growing last frame and is now more than half its height up
            // begins tumbling at once. APE is excluded.
            if (prevPhase == armed && above > 0.5f * h && dMachine != "APE")
            { AirBegin("changed in the air", Vector3.zero, Vector3.zero, 0f); return; }
            // APE never starts a tumble from a fall or a jump.
            if (dMachine == "APE") return;
            // An unlaunched drop needs more than 0.12 s aloft, height above 0.9h + 1 (4.6 for h =
            // 4), and a fall faster than 1 downward.
            if (!_arLaunched && _arAirFor > 0.12f && above > 0.9f * h + 1f && vel.y < -1f)
                { AirBegin("off a ledge (" + above.ToString("0.0") + " m)", Vector3.zero, Vector3.zero, 0f); return; }
            // A launched body tumbles once its drop from the peak exceeds max(5, RoomHeadroom*h)
            // plus its rise, and it is still more than 0.6h up. If RoomHeadroom*h is under 5, a
            // jump that rose 3 must fall more than 8 below its top.
            if (_arLaunched && _arTopY - pos.y > Mathf.Max(5f, RoomHeadroom * h) + (_arTopY - _arTakeoffY) && above > 0.6f * h)
                { AirBegin("a jump that became a fall", Vector3.zero, Vector3.zero, 0f); return; }
        }

        // The body's measured stand height: its centre of mass above the rigidbody, smoothed.
        void AirMeasureStand()
        {
            // Sharks always use the height estimate. Other forms use a gore body only if one
            // already exists, so measuring never builds one.
            var rg = _body is SharkBody ? null : AirGoreIfMade();
            float raw;
            if (rg != null && !rg.Limp)
            {
                var nd = rg.Nodes;
                var pl = rg.plan;
                var com = Vector3.zero; float ms = 0f;
                // Stops at the shorter of the node array and the plan, so a mismatch cannot index
                // past either.
                for (int i = 0; i < nd.Length && i < pl.Count; i++)
                {
                    // Each share counts as at least 0.001, so zero shares still weigh a little and
                    // the total cannot be zero.
                    float m = Mathf.Max(0.001f, pl.Share[i]);
                    com += nd[i] * m; ms += m;
                }
                com /= Mathf.Max(0.0001f, ms);
                // Offset clamped between 0.05 and twice the height (at least 0.5).
                raw = Mathf.Clamp(com.y - _rb.position.y, 0.05f, 2f * Mathf.Max(0.5f, _body.Height));
            }
            else raw = 0.55f * Mathf.Max(0.5f, _body.Height);
            // The first sample is taken as is. Later calls move 10% of the way toward each new
            // sample.
            _arStand = _arStand <= 0f ? raw : Mathf.Lerp(_arStand, raw, 0.1f);
        }

        /// <summary>
        /// Like AirGore, but eagle and crocodile bodies are returned only if already built.
        /// </summary>
        SwingGoreBody AirGoreIfMade()
        {
            switch (_body)
            {
                case EagleBody eb: return eb.Rig != null ? eb.Rig.gore : null;
                case CrocBody cb: return cb.Rig != null ? cb.Rig.body : null;
                // Sharks return MegaGore's body only while it was made for this exact body.
                case SharkBody _: return _mgGoreOf == _body ? _mgGore : null; // the unfit gore
                default: return AirGore();
            }
        }

        static void AirStumbledStatic(float k, Vector3 dir)
        { if (_it != null) _it.AirStumbled(k, dir); }

        // A stumble past the legs: shove the air ragdoll, or start one with a sideways tumble.
        void AirStumbled(float k, Vector3 dir)
        {
            // Stumbles below 1 are ignored, as is any stumble when there is no giant or the player
            // is dead.
            if (_body == null || _phase != Phase.Giant || SwingPlayerDamage.Dead || _motor == null || _rb == null || k < 1f) return;
            dir.y = 0f;
            // A near-zero direction falls back to the body's forward.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : _body.Forward;
            float h = Mathf.Max(BwFat, _body.Height);
            float g = Mathf.Max(1f, _motor.gravity);
            // `t` is a fall-time scale. Spin is divided by it, so taller bodies tumble more
            // slowly.
            float t = Mathf.Sqrt(h / g);
            // Shove speed grows with sqrt(g*h), and k counts at most 2. With h 4, g 9.81 and k
            // 1.5, that is 0.3*6.26*1.5, about 2.8.
            var dv = dir * (0.3f * Mathf.Sqrt(g * h) * Mathf.Min(2f, k));
            if (_ar != null && _ar.Active)
            {
                // A running ragdoll is shoved at a point 0.3h behind its middle, against the push
                // direction, with a fixed strength of 0.3.
                _ar.ActiveBlow(dv, _body.Middle - dir * (0.3f * h), 0.3f);
                return;
            }
            // Crossing up with `dir` gives a level axis across the push, so the body pitches over
            // toward `dir`.
            var spin = Vector3.Cross(Vector3.up, dir) * (0.7f * Mathf.Min(2f, k) / t);
            // Strength starts at 0.25 for k = 1 and reaches 1 at k = 4.
            AirBegin("stumbled (" + k.ToString("0.00") + " past its legs)", dv, spin, Mathf.Clamp01(0.25f + 0.25f * (k - 1f)));
        }

        bool AirKnock(Vector3 dv, string by, bool onRb)
        {
            if (_body == null || _phase != Phase.Giant || SwingPlayerDamage.Dead || _motor == null || _rb == null) return false;
            float h = Mathf.Max(BwFat, _body.Height);
            float g = Mathf.Max(1f, _motor.gravity);
            // Tumble threshold: 0.45*sqrt(g*h), about 2.8 for h 4 and g 9.81.
            float thr = 0.45f * Mathf.Sqrt(g * h);
            // Upward speed counts 1.6 times, so 2 level plus 0.6 up scores 2.96 and passes that
            // threshold.
            float planar = new Vector2(dv.x, dv.z).magnitude + 1.6f * Mathf.Max(0f, dv.y);
            // Strength rises from 0 at the threshold to 1 at (1 + PlungePullG) times it.
            float louder = Mathf.Clamp01((planar - thr) / (PlungePullG * thr));
            // A ragdoll already in the air takes the blow at its current centre.
            if (_ar != null && _ar.Active)
            {
                var rb = _ar.ActiveBrain;
                Vector3 apex = rb != null ? rb.ACom / U : _body.Middle;
                // An active ragdoll is always hit, whatever the size of the blow. The point is its
                // centre of mass, set back 0.3h against the blow.
                _ar.ActiveBlow(dv, apex - dv.normalized * (0.3f * h), louder);
                Say("thrown again: " + by + " (" + dv.magnitude.ToString("0.0") + " m/s)");
                return true;
            }
            // Below the threshold no ragdoll starts, and false is returned.
            if (planar < thr) return false;
            float a = Mathf.Max(BwFat, _body.Height);
            float g2 = Mathf.Max(1f, _motor.gravity);
            var hpl = new Vector3(dv.x, 0f, dv.z);
            float k = Mathf.Sqrt(a / g2);
            // The main spin tips the body over along the level part of the blow. A random term of
            // up to 0.15/k is added.
            var spin = Vector3.Cross(Vector3.up, hpl) * (0.22f / a) // the horizontal tumble
                + UnityEngine.Random.insideUnitSphere * (0.15f / k);
            // The whole spin is capped at 1.6/k, and strength is at least 0.15. The start velocity
            // passed is zero, and the caller gets AirBegin's result.
            return AirBegin(by + " (" + dv.magnitude.ToString("0.0") + " m/s)", Vector3.zero, Vector3.ClampMagnitude(spin, 1.6f / k), Mathf.Max(0.15f, louder));
        }
    }
}
