/*
 * Stages two cutscenes of THE TURN and the per-frame work that runs around them. PlayDesk lays out
 * shots, cues and spoken lines on a timeline counted from the look-up moment, then hands them to
 * SwingCutscene.Play with AfterDart as the end callback, which moves the part to Waking. PlayBeam
 * does the same for the pod with fixed times and B* constants, and ends in BeamAfter, which clears
 * the effects, removes the man and moves to White. StepBeam is fed the film's time and drives the
 * rising hum, brownout, sparks, surges and convulsions, while StepHeart and OnGUI turn the shared
 * _red, _pulse and _white fields into a heartbeat and screen overlays that EndOverlays resets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// **THE TURN**: the dart at the desk, the beam in the pod, the heartbeat and the red, and the blast.
    /// </summary>
    public sealed partial class SwingStoryTurn : MonoBehaviour
    {
        void PlayDesk()
        {
            // The face yaw is reset to NaN and the dart hit point to zero before any shot is
            // built, so nothing from an earlier run carries into this one.
            MakeProps();
            _faceYaw = float.NaN;
            _dartHit = Vector3.zero;
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>(9);
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>(12);
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>(2);

            // side is the horizontal axis at right angles to the aisle, and every desk camera
            // offset below is built from file, side, aisle and up.
            Vector3 file = SwingDam.ApexFile, aisle = SwingDam.ApexUpAisle, side = Vector3.Cross(Vector3.up, aisle), up = Vector3.up;
            cues.Add(new SwingCutscene.Cue { at = 0f, note = "him at the desk", act = () => WakeAtDesk() });
            // the sheet, at the desk
            Vector3 f1 = file - side * 0.12f;
            // The three opening shots run back to back, 0–3 s, 3–6.3 s and 6.3–8.7 s, so the last
            // one ends exactly at lookAt.
            shots.Add(Shot(0f, 3f, f1 + up * 0.62f + aisle * 0.28f, f1 + up * 0.5f + aisle * 0.22f, f1, 46f, "THE FILE", 0.03f));
            Vector3 f2 = file - side * 0.52f + aisle * 0.04f;
            shots.Add(Shot(3f, 3.3f, f2 + up * 0.36f + aisle * 0.16f, f2 + up * 0.29f + aisle * 0.12f, f2, 40f, "THE LIST", 0.03f));
            Vector3 f3 = file + side * 0.15f - aisle * BeamTight;
            shots.Add(Shot(6.3f, 2.4f, f3 + up * 0.25f + aisle * BeamTight, f3 + up * 0.2f + aisle * 0.08f, f3, 34f, "SOURCE", 0.03f));

            // THE OVERHEARD EXCHANGE: the cut never leaves the desk. The dart is when the scene turns.
            float lookAt = 8.7f;
            cues.Add(new SwingCutscene.Cue { at = lookAt, note = "he looks up at the man", act = () => LookUp() });
            // When there is no man, the fixed hold point stands in for his feet. Every man-based
            // position below uses the same fallback.
            Vector3 manHead = (_man != null ? _man.Feet : SwingDam.ApexHold) + up * 1.65f;
            // Head height comes from the rig's head bone measured against the motor, clamped to
            // 1.4–2.4. It falls back to 1.62 when the rig, the bone or the motor is missing.
            float deskHead = _rig != null && _rig.BoneHead != null && _motor != null
                ? Mathf.Clamp(_rig.BoneHead.position.y - _motor.transform.position.y, 1.4f, 2.4f) : 1.62f;
            Vector3 hisHead = SwingDam.ApexDeskStand + up * deskHead;
            // toHim points flat from the man's head toward his, and toMan is its reverse. rH and
            // rM are the right-hand sides for each facing and set which side each
            // over-the-shoulder camera sits on.
            Vector3 toHim = FlatDir(hisHead - manHead), toMan = -toHim;
            Vector3 rH = RightOf(toHim), rM = RightOf(toMan);
            // These are copied into the ...0 fields so the facing worked out here outlives this
            // method.
            manHead0 = manHead;
            toHim0 = toHim;
            rH0 = rH;
            // speaker is evaluated again whenever it is called, so a shot whose eye is set to it
            // keeps following the man if he moves.
            Func<Vector3> speaker = () => (_man != null ? _man.Feet : SwingDam.ApexHold) + up * 1.6f;

            // The timeline is chained from spoken durations. t1 = 9.4, FilmSay gives the line's
            // length in dur, and t2 = t1 + dur + 0.6. For example, with dur = 3 the THE MAN shot
            // runs from 8.7 to 13.
            float t1 = lookAt + 0.7f, dur;
            SwingJobs.FilmSay(cues, lines, t1, FirstClip, Who, FirstText, Ink, out dur);
            float t2 = t1 + dur + 0.6f;
            Add(lookAt, t2 - lookAt, speaker, toHim * 2.1f + rH * 0.5f, 33f, "THE MAN");
            float t3 = t2 + 2f;
            // The reverse shot on him has a fixed 2 s length, from t2 to t3, and his face light
            // switches on with that cut.
            Add(t2, t3 - t2, () => hisHead, toMan * 1.9f - rM * 0.52f, 34f, "HIM");
            cues.Add(new SwingCutscene.Cue { at = t2, note = "his face lit", act = () => KeyLight(MovedWithMan(hisHead + toMan * 0.9f + rH * 0.5f), MovedWithMan(hisHead + toMan * 0.4f + rH * 0.14f), 2.8f) });
            cues.Add(new SwingCutscene.Cue { at = t3, note = "the man's face lit", act = () => KeyLight(MovedWithMan(manHead + toHim * 0.9f + rM * 0.5f), MovedWithMan(manHead + toHim * 0.4f + rM * 0.14f), 2.8f) });
            cues.Add(new SwingCutscene.Cue { at = t2 + 0.4f, note = "he looks down", act = () => LookDown() });
            cues.Add(new SwingCutscene.Cue { at = t2 + 1.4f, note = "and back at him", act = () => WatchUp(MovedWithMan(hisHead)) });

            // The second line starts 0.45 s after the cut back to the man, and THE TURN shot
            // covers t3 to t5, so the dialogue leaves no gap between shots.
            float t4 = t3 + 0.45f;
            SwingJobs.FilmSay(cues, lines, t4, TurnClip, Who, TurnText, Ink, out dur);
            float t5 = t4 + dur + 0.7f;
            Add(t3, t5 - t3, speaker, toHim * 1.65f + rH * 0.42f, 30f, "THE TURN");
            // THE DART: the pistol out, the hold, the shot, the face, the falling, the eye
            cues.Add(new SwingCutscene.Cue
            {
                at = t5, note = "the dart pistol drawn",
                act = () => { SwingDL.Stow(); _rig.HandAccessory("pistol"); _rig.SetHandRaise(1f, 0.25f); KeyLight(MovedWithMan(manHead + toMan * 0.28f + rM * 0.74f + Vector3.up * 0.14f), MovedWithMan(manHead + toHim * 0.65f + rM * 0.08f + Vector3.up * 0.26f), 5.5f); }
            });
            // THE HOLD: the frame held on the gun
            float t8 = t5 + 2.4f;
            // The gun is held for 2.4 s. The shot cue fires 0.08 s before t8, in the last frames
            // of this framing, and the cut to the dart and his face light land on t8.
            Add(t5, t8 - t5, speaker, toHim * 1.65f + rH * 1.1f + Vector3.up * 0.08f, 39f, "THE GUN");
            cues.Add(new SwingCutscene.Cue { at = t8 - 0.08f, note = "the shot", act = () => Fire() });
            cues.Add(new SwingCutscene.Cue { at = t8, note = "his face lit", act = () => KeyLight(MovedWithMan(hisHead + Vector3.up * 0.14f + toMan * 0.95f - rH * 0.46f), MovedWithMan(hisHead + Vector3.up * 0.02f + toMan * 0.5f - rH * 0.16f), 3.6f) });
            // THE FALLING THROUGH: still and then falling, the dart seen
            float t9 = t8 + 0.04f + 0.35f + 0.35f;
            // t9 is t8 + 0.74, so the dart shot lasts 0.74 s. It is aimed at a point 0.12 below
            // his head and nudged toward the man.
            Vector3 hit = hisHead - Vector3.up * 0.12f + toMan * 0.13f;
            SwingCutscene.Shot dartShot = Shot(t8, t9 - t8, hit + toMan * 0.35f + rH * 1.3f + Vector3.up * 0.06f,
                hit + toMan * 0.27f + rH * 1f + Vector3.up * 0.06f, hit + Vector3.up * 0.06f, 26f, "THE DART", 0.03f);
            // Overriding eyeOn and focusOn ties this shot to the live raw head bone instead of the
            // fixed positions given to Shot, with follow set to 0.
            dartShot.eyeOn = () => _rig.RawBoneHead.position;
            dartShot.lookOn = () => Vector3.up * 0.6f;
            dartShot.follow = 0f;
            dartShot.focusOn = () => _rig.RawBoneHead.position;
            shots.Add(dartShot);

            // Sound is heard from the fixed midpoint between the two heads for the whole desk
            // film.
            Vector3 ear = (manHead + hisHead) * 0.5f;
            // AfterDart runs when the film ends, and the film fades in over 0.30 s and out over
            // 0.35 s.
            _film = SwingCutscene.Play("THE TURN · THE MAN", shots, cues, lines, () => ear,
                AfterDart, null).Fades(0.30f, 0.35f).Exposed();

            void Add(float at, float len, Func<Vector3> on, Vector3 offset, float fov, string name)
            {
                // on is sampled once, so the camera's start and end both sit at the same offset.
                // Setting eyeOn to on then lets the shot track the target as it moves. Each call
                // appends to the shots list of the enclosing method.
                Vector3 p = on();
                SwingCutscene.Shot s = Shot(at, len, p + offset, p + offset, p, fov, name, 0.03f);
                s.eyeOn = on;
                shots.Add(s);
            }
        }
        void KeyLight(Vector3 at, Vector3 on, float intensity)
        {
            // With no _set, no light is ever made. Otherwise one spot light is created on first
            // use under _set, and each later call re-aims and re-powers that same light.
            if (_set == null) return;
            if (_key == null)
            {
                _key = new GameObject("THE TURN · key light").AddComponent<Light>();
                _key.transform.SetParent(_set, false);
                _key.type = LightType.Spot;
                _key.spotAngle = 34f;
                _key.innerSpotAngle = 12f;
                _key.range = 6f;
                _key.shadows = LightShadows.Soft;
                _key.color = new Color(1f, 0.9f, 0.78f);
            }
            // An intensity of zero or less turns the light off, not merely down.
            _key.enabled = intensity > 0f;
            _key.intensity = intensity;
            _key.transform.SetPositionAndRotation(at, Quaternion.LookRotation((on - at).normalized, Vector3.up));
        }
        void KeyOff() { if (_key != null) _key.enabled = false; }
        void AfterDart()
        {
            // The part check makes this a no-op once anything else has moved the story out of
            // Desk.
            if (_part != Part.Desk) return;
            _faceYaw = float.NaN;
            KeyOff();
            // A negative _dartT is left as it is. Otherwise the dart timer jumps to DartFlight.
            if (_dartT >= 0f) _dartT = DartFlight;
            Go(Part.Waking);
            SwingTitleCard.Cut(null, null, null, WakeUnder, 1.4f);
        }
        static Vector3 A(float u, float y, float v) => SwingDam.ApexAt(u, y, v);
        /// <summary>
        /// The point 1.55 in front of the pod, along the pod's yaw.
        /// </summary>
        Vector3 PodFront => SwingDam.ApexPod + Quaternion.Euler(0f, SwingDam.ApexPodYaw, 0f) * Vector3.forward * 1.55f;

        /// <summary>
        /// The walk, strap, lever and button cues use literal times (0–15 s), while the later beats
        /// use the B* constants. Changing one set means checking it against the other so shots and
        /// cues still line up.
        /// </summary>
        void PlayBeam()
        {
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>(10);
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>(24);

            // The surge index, last step time and spark and wisp timers are reset so StepBeam
            // starts clean on each play.
            _surge = 0;
            _beamT = 0f;
            _sparkNext = 0f;
            _wispNext = 0f;
            Vector3 cab = SwingDam.ApexPod + Vector3.up * 1.65f;

            // The walk: through the door to the pod.
            shots.Add(Shot(0f, 5f, A(85.4f, 2.4f, 21.1f), A(85.42f, 2.36f, 20.8f),
                A(86.2f, 1.3f, 12.6f), 38f, "HIS CHAMBER", 0.05f));
            // The walk shot covers 0–5 s and the glass shot 5–11 s. The cage seals at the start
            // and the glass shuts 0.3 s into the second shot.
            cues.Add(new SwingCutscene.Cue { at = 0f, note = "he walks in", act = () => SwingDam.ApexCageSeal(true) });
            cues.Add(new SwingCutscene.Cue { at = 4.9f, note = "in", act = () => StowForBeam() });
            shots.Add(Shot(5f, 6f, A(86.25f, 1.62f, 14.7f), A(86.2f, 1.62f, 14.3f),
                cab, 34f, "THROUGH THE GLASS", 0.05f));
            cues.Add(new SwingCutscene.Cue { at = 5.3f, note = "the glass shuts", act = () => SwingDam.ApexPodOpen(false, false) });
            cues.Add(new SwingCutscene.Cue { sound = true, at = 6.2f, act = () => SwingSfx.Scene("turn_chamber_seal", SwingDam.ApexPodGlass, 1f, 8f) });
            Quaternion podQ = Quaternion.Euler(0f, SwingDam.ApexPodYaw, 0f);
            cues.Add(new SwingCutscene.Cue { at = 6.5f, note = "eyes to the strap", act = () => FocusOn(SwingDam.ApexPod + Vector3.up * 1.4f) });
            // Hand and strap targets are given in pod-local space and turned into world space by
            // podQ, so they follow the pod's yaw.
            cues.Add(new SwingCutscene.Cue { at = 6.7f, note = "the chest strap taken", act = () => { _rig.ClearGuidedHands(); _rig.HandLDown(); _rig.HandRReach(SwingDam.ApexPod + podQ * new Vector3(0.32f, 2.2f, 0f)); SwingDam.ApexStrapChest(1f); } });
            cues.Add(new SwingCutscene.Cue { at = 7.3f, note = "drawn across", act = () => { _rig.HandRReach(SwingDam.ApexPod + podQ * new Vector3(-0.3f, 2.0f, 0f)); SwingDam.ApexStrapChest(2f); } });
            cues.Add(new SwingCutscene.Cue { sound = true, at = 8.3f, act = () => SwingSfx.Scene("turn_strap_buckle", SwingDam.ApexPod + Vector3.up, 1f, 4f) });
            cues.Add(new SwingCutscene.Cue { at = 8.8f, note = "the waist strap", act = () => { _rig.HandRDown(); _rig.HandLReach(SwingDam.ApexPod + podQ * new Vector3(0.32f, 1.15f, 0f)); SwingDam.ApexStrapWaist(true, 1f); } });
            cues.Add(new SwingCutscene.Cue { sound = true, at = 9.6f, act = () => SwingSfx.Scene("turn_strap_buckle", SwingDam.ApexPod + Vector3.up * 0.95f, 1f, 4f) });
            cues.Add(new SwingCutscene.Cue { at = 10f, note = "he looks up at him", act = () => FocusOn(cab) });

            // THE LEVER
            shots.Add(Shot(BLever, BButton - BLever, A(85.4f, 1.78f, 12.62f), A(85.45f, 1.76f, 12.52f),
                A(86.5f, 1.45f, 11.8f), 46f, "THE LEVER", 0.03f));
            // Two-handed guiding onto the lever, and later onto the button, happens only when the
            // rig reports LeverGrip. The single-hand reach always happens.
            cues.Add(new SwingCutscene.Cue { at = 11.3f, note = "his hand to the lever", act = () => { _rig.HandLReach(SwingDam.ApexPod + podQ * new Vector3(0.58f, 1.42f, -0.2f)); if (_rig.LeverGrip) _rig.GuideHandsTo(SwingDam.ApexLeverAt(0.2f), SwingDam.ApexLeverAt(0.78f), podQ, 0.34f, 0.7f); FocusOn(Lever()); } });
            cues.Add(new SwingCutscene.Cue { at = 12f, note = "the lever thrown", act = () => { SwingDam.ApexLeverPull(true); SwingDam.ApexLids(true); } });
            cues.Add(new SwingCutscene.Cue { at = 12.9f, note = "hand back", act = () => { _rig.HandLDown(); if (_rig.LeverGrip) _rig.GuideClear(); FocusOn(cab); } });
            // THE BUTTON: the world answers at once
            shots.Add(Shot(BButton, BWind - BButton, A(85.5f, 1.62f, 12.58f), A(85.55f, 1.6f, 12.5f),
                A(86.7f, 1.25f, 11.4f), 44f, "THE BUTTON", 0.03f));
            cues.Add(new SwingCutscene.Cue { at = 13.75f, note = "his hand to the button", act = () => { _rig.HandLReach(SwingDam.ApexPod + podQ * new Vector3(0.55f, 1.6f, 0.25f)); if (_rig.LeverGrip) _rig.GuideHandsTo(SwingDam.ApexButtonSpot + new Vector3(-0.2f, 0.1f, 0f), SwingDam.ApexButtonSpot, podQ, 0.34f); FocusOn(SwingDam.ApexButtonSpot + Vector3.up * 0.1f); } });
            cues.Add(new SwingCutscene.Cue { at = 14.35f, note = "pressed in", act = () => SwingDam.ApexButtonPress(1f) });
            cues.Add(new SwingCutscene.Cue { at = BButton + 0.8f, note = "pressed", act = () => { SwingSfx.Scene("turn_button", SwingDam.ApexButton, 1f, 5f); SwingSfx.Scene("electric_start", SwingDam.ApexHold + Vector3.up * 3f, 1f, 18f); } });
            cues.Add(new SwingCutscene.Cue { at = 15f, note = "hand down", act = () => { _rig.HandLDown(); if (_rig.LeverGrip) _rig.GuideClear(); FocusOn(cab); } });

            // The beam's music cue is marked as sound and set on BButton, the same moment THE
            // BUTTON shot begins.
            cues.Add(new SwingCutscene.Cue { sound = true, at = BButton, note = "the beam's music in", act = BeamCued });

            // THE WIND-UP: the machine first (six seconds)
            SwingCutscene.Shot windShot = Shot(BWind, 6.2f, A(91.6f, 2.3f, 21.6f), A(91f, 2.2f, 21.1f),
                A(86.6f, 1.4f, 16f), 52f, "THE WIND-UP", 0.1f);
            // Only the wind-up shot sets a hand blend, with a fade time equal to its 6.2 s length.
            windShot.handTo = 0.55f;
            windShot.handFade = 6.2f;
            shots.Add(windShot);
            // THE COLUMN
            shots.Add(Shot(BHit, 3f, A(85.7f, 0.55f, 15.7f), A(85.72f, 0.58f, 16f),
                A(86f, 1.75f, 19.4f), 50f, "THE COLUMN", 0.35f));
            // The column is switched on at the hold point at BHit. From BArc, StepBeam takes over
            // the arc each frame and aims it at his head.
            cues.Add(new SwingCutscene.Cue { at = BHit, note = "the column on him", act = () => SwingDam.ApexArc(1f, SwingDam.ApexHold) });
            // THE ARC
            shots.Add(Shot(BArc, BHeld - BArc, A(81f, 1.5f, 15.9f), A(81.3f, 1.5f, 15.9f),
                A(86f, 1.5f, 16.2f), 52f, "THE ARC", 0.25f));
            cues.Add(new SwingCutscene.Cue { at = BArc, note = "it bends off him", act = () => SwingSfx.Scene("arc_crack", SwingDam.ApexHold + Vector3.up * 1.3f, 1.2f, 20f) });
            // THE HELD BEAT: five seconds lit from inside
            shots.Add(Shot(BHeld, 4.999998f, A(87.2f, 1.72f, 14.55f), A(87.05f, 1.7f, 14.2f),
                cab, 34f, "LIT FROM INSIDE", 0.15f));
            // HIS SHADOW
            shots.Add(Shot(BShadow, BQuiet - BShadow, A(87.6f, 1.7f, 14.6f), A(87.5f, 1.7f, 14.4f),
                A(85.85f, 1.6f, 11f), 40f, "HIS SHADOW", 0.15f));
            // THE QUIET behind the glass, then out
            shots.Add(Shot(BQuiet, 4.3999977f, A(86.2f, 1.5f, 15.6f), A(86.2f, 1.5f, 15.4f),
                A(86f, 1.4f, 12f), 40f, "SILENCE", 0.03f));
            // The BQuiet cue shuts the effects down, and every StepBeam window except the wisps
            // and the white also ends at BQuiet.
            cues.Add(new SwingCutscene.Cue { at = BQuiet, note = "silence", act = () => Quiet() });

            Vector3 ear = A(86f, 1.6f, 16.2f);
            // This film has no spoken lines, an instant fade-in and a 0.01 s fade-out, and
            // BeamAfter runs when it ends.
            _film = SwingCutscene.Play("THE TURN · THE BEAM", shots, cues, null, () => ear,
                BeamAfter, null).Fades(0.0f, 0.01f).Exposed();
        }
        void StepBeam(float t)
        {
            // dt is measured from the previous step and clamped at zero, so a time that goes
            // backwards gives no negative motion to the motes.
            float dt = Mathf.Max(0f, t - _beamT);
            _beamT = t;
            if (t >= BWind && t < BQuiet)
            {
                // g ramps from 0 to 1 over the 6.2 s wind-up from BWind, and the hum volumes,
                // pitch, charge and spark rate all follow it.
                float g = Mathf.Clamp01((t - BWind) / 6.2f);
                SwingSfx.LoopAt("space_ship_hum", 0.25f + 0.6f * g, SwingDam.ApexHold + Vector3.up * 2.5f, 20f, Mathf.Lerp(JetLife, BlastBreak, g), 0.4f);
                SwingSfx.LoopAt("substation_hum", 0.3f + 0.5f * g, SwingDam.ApexShaftTop, 30f, 1f, 0.5f);
                // Before BHit the brownout falls from 1 to 0.38 as g rises. From BHit it flickers
                // between about 0.3 and 0.45 on noise.
                SwingDam.ApexBrownout(t < BHit ? 1f - 0.62f * g : 0.3f + 0.15f * Mathf.PerlinNoise(t * 6f, 0.2f));
                SwingDam.ApexCharge(t < BHit ? g : 0f);
                SwingDam.ApexCables(t < BHit ? g : 1f);
                if (t >= _sparkNext)
                {
                    // The gap between sparks shrinks from 0.6 s to 0.18 s as g goes from 0 to 1.
                    _sparkNext = t + Mathf.Lerp(0.6f, 0.18f, g);
                    // a is one of 45, 135, 225 or 315 degrees. The spark lands at one of four
                    // points 1.75 out from the hold and 2.3 up, turned by the hold's yaw, with 6
                    // to 16 sparks as g rises.
                    float a = (45f + 90f * UnityEngine.Random.Range(0, 4)) * Mathf.Deg2Rad;
                    Vector3 p = SwingDam.ApexHold + new Vector3(0f, 2.3f, 0f) + Quaternion.Euler(0f, SwingDam.ApexHoldYaw, 0f) * new Vector3(Mathf.Cos(a) * 1.75f, 0f, Mathf.Sin(a) * 1.75f);
                    SwingFire.Sparks(p, 6 + Mathf.RoundToInt(10f * g), 2.2f);
                    if (UnityEngine.Random.value < 0.6f) SwingSfx.Scene("arc_crack", p, 0.45f + 0.5f * g, 10f);
                }
            }
            // From BArc, the arc ramps up over 0.4 s and then, from BHeld, wavers on noise.
            // Surges[] holds surge times, and the while loop fires every surge whose time has
            // passed, so a long frame can fire several at once, each only once.
            if (t >= BArc && t < BQuiet)
            {
                SwingDam.ApexArc(t < BHeld ? Mathf.Clamp01((t - BArc) / 0.4f) : BlastGo + BlastSlow * Mathf.PerlinNoise(t * 11f, 0.5f), HisHead - Vector3.up * 0.3f);
                SwingFx.BeamMotes(SwingDam.ApexShaftTop, HisHead - Vector3.up * 1.4f, t < BHeld ? Mathf.Clamp01((t - BArc) / 0.4f) : 1f, dt);
                while (_surge < Surges.Length && t >= Surges[_surge]) Surge(_surge++);
            }
            if (t >= BHeld && t < BQuiet)
            {
                // u runs over 9.6 s from BHeld, so the glass state reaches 1 at u = 0.625, 6 s in.
                // The second value is the fraction of surges already fired.
                float u = Mathf.Clamp01((t - BHeld) / 9.6f);
                SwingDam.ApexPodGlow(0.55f + 0.45f * Mathf.PerlinNoise(t * 13f, 1.3f));
                SwingDam.ApexPodGlassState(Mathf.Clamp01(u * 1.6f), Mathf.Clamp01((float)_surge / Surges.Length));
                // The readouts flicker until BBlow and read zero after it.
                SwingDam.ApexReadoutsAt(t < BBlow ? 1.4f + 0.8f * Mathf.PerlinNoise(t * 9f, 3f) : 0f);
                Convulse(t);
            }
            // After BQuiet a wisp rises from the pod glass every BeamTight seconds. This branch
            // has no end time of its own.
            if (t >= BQuiet && t >= _wispNext)
            {
                _wispNext = t + BeamTight;
                SwingFire.Wisp(SwingDam.ApexPodGlass + Vector3.up * UnityEngine.Random.Range(0.6f, 1.2f) + UnityEngine.Random.insideUnitSphere * 0.4f,
                    Vector3.up * UnityEngine.Random.Range(BlastSlow, 0.5f) + UnityEngine.Random.insideUnitSphere * 0.08f, UnityEngine.Random.Range(0.25f, 0.45f), 3.2f, 0.32f);
            }
            // The white overlay ramps from 0 to 1 over 0.6 s from BWhite.
            if (t >= BWhite) _white = Mathf.Clamp01((t - BWhite) / 0.6f);
        }
        void Surge(int i)
        {
            Vector3 p = SwingDam.ApexPodGlass;
            SwingSfx.Scene("arc_crack", p, 1.3f, 20f);
            // Even surges crack the glass and odd ones slam, and each surge also raises the heart
            // rate by 0.18, up to LightPulse.
            SwingSfx.Scene(i % 2 == 0 ? "turn_glass_crack" : "electric_slam", p, 1f, 14f);
            SwingRumble.Pulse(0.9f, 0.7f, 0.28f);
            SwingFire.Sparks(p + Vector3.up * 0.4f, 18, 3f);
            _beatRate = Mathf.Min(LightPulse, _beatRate + 0.18f);
            // The man's jolt grows by 0.07 per surge, from 0.65 for the first.
            if (_man != null) _man.Jolt(0.65f + 0.07f * i);
            // Surges 0 and 1 show shadow 1, 2 shows 2, 3 shows 3, and 4 or later show 4. The log
            // counts from 1.
            int shadow = i < 2 ? 1 : i == 2 ? 2 : i == 3 ? 3 : 4;
            SwingDam.ApexShadow(shadow, 1f);
            // Only surge index 4 pops the readouts.
            if (i == 4) { SwingSfx.Scene("turn_readout_pop", SwingDam.ApexReadouts, 1f, 12f); SwingFire.Sparks(SwingDam.ApexReadouts, 30, 3f); }
            Log("surge " + (i + 1) + ": the shadow " + (shadow == 1 ? "a man" : shadow == 2 ? "the gorilla's back" : shadow == 3 ? "the eagle's wings" : "the snake's coil"));
        }
        void Convulse(float t)
        {
            // Nothing happens without a man. Otherwise each call keeps him seized and places him
            // afresh.
            if (_man == null) return;
            _man.Seize(1f, 0.12f);
            // A fast stagger along the cross-axis and a slower roll; he stays in the pod.
            Vector3 right = Quaternion.Euler(0f, SwingDam.ApexPodYaw, 0f) * Vector3.right;
            // Both noises are centred on zero. Scaled by 0.012 and 2.5, the offset stays within
            // about ±0.006 sideways and the yaw within about ±1.25 degrees of the pod's own.
            float a = Mathf.PerlinNoise(t * 21f, 2.1f) - 0.5f;
            float b = Mathf.PerlinNoise(t * 5f, 4.7f) - 0.5f;
            _man.Ride(SwingDam.ApexPod + right * (0.012f * a), SwingDam.ApexPodYaw + 2.5f * b);
        }
        void Quiet()
        {
            SwingDam.ApexBeam(0f);
            SwingDam.ApexArc(0f, Vector3.zero);
            SwingDam.ApexCables(0f);
            SwingDam.ApexBrownout(0.12f);
            SwingDam.ApexCharge(0f);
            SwingDam.ApexPodGlow(0f);
            SwingDam.ApexReadoutsAt(0f);
            // Every beam effect goes to zero except the shadow, which stays on its last stage at
            // 0.9.
            SwingDam.ApexShadow(4, 0.9f);
            SwingSfx.LoopAt("space_ship_hum", 0f, fade: 0.15f);
            SwingSfx.LoopAt("substation_hum", 0f, fade: 0.15f);
            // Clearing _red makes StepHeart stop beating and reset its rate.
            _red = 0f;
            if (_man != null)
            {
                _man.HandsUp(false, 0.3f);
                _man.Seize(0f, 1.2f);
                _man.Ride(SwingDam.ApexPod, SwingDam.ApexPodYaw);
            }
        }
        void BeamAfter()
        {
            // This acts only while the part is still Beam. Quiet runs here as well as at the
            // BQuiet cue.
            if (_part != Part.Beam) return;
            Quiet();
            SwingDam.ApexLeverPull(true);
            SwingDam.ApexLids(true);
            _white = 1f;
            // The man is deactivated before Destroy because Destroy takes effect only at the end
            // of the frame.
            if (_man != null) { _man.gameObject.SetActive(false); Destroy(_man.gameObject); _man = null; }
            SwingDam.ApexPodGlassState(0f, 0f);
            SwingDam.ApexPodOpen(true, true);
            SwingDam.ApexShadow(0, 0f);
            SwingDam.ApexBrownout(0.45f);
            Go(Part.White);
        }

        void StepHeart()
        {
            // The pulse decays at 2.6 per second in unscaled time, so a full beat fades out in
            // about 0.38 s. The red pulse sent to the dam is the pulse squared, or zero when the
            // red is off.
            _pulse = Mathf.MoveTowards(_pulse, 0f, Time.unscaledDeltaTime * 2.6f);
            SwingDam.ApexRedPulse = _red > 0.01f ? _pulse * _pulse : 0f;
            // With the red off, the rate goes back to 1.5 beats per second, so the next heartbeat
            // starts slow again.
            if (_red <= 0.01f) { _beatRate = 1.5f; return; }
            if (Time.unscaledTime < _beatNext) return;
            // The next beat is 1 / _beatRate seconds away. For example, at 1.5 the beats are about
            // 0.67 s apart, and each surge shortens that.
            _beatNext = Time.unscaledTime + 1f / _beatRate;
            _pulse = 1f;
            if (_heart == null)
            {
                // The AudioSource is made once, on the first beat, as a 2D source.
                _heart = gameObject.AddComponent<AudioSource>();
                _heart.spatialBlend = 0f;
                _heart.playOnAwake = false;
                _heart.priority = 0; // heard first, last to be taken when something else needs the source
                SwingCabinMuffle.Exempt(_heart);
            }
            if (_heartClip == null) _heartClip = SwingSfx.Clip("turn_heartbeat");
            // The synthesized clip is used only when SwingSfx has no turn_heartbeat clip.
            if (_heartClip == null) _heartClip = HeartClip();
            _heart.PlayOneShot(_heartClip, 0.95f);
            SwingRumble.Pulse(0.6f, 0.25f, 0.16f);
        }
        /// <summary>
        /// Builds a mono clip of 27342 samples at 44100 Hz, about 0.62 s long. It starts peak at
        /// 0.0001 so the division can't be by zero, then normalizes the sum to a peak of 0.9.
        /// </summary>
        static AudioClip HeartClip()
        {
            // one thump and its echo: a sine burst with a hard attack and a fast decay at 54Hz, then
            // another 0.23s later at 46Hz and a touch quieter
            float Thump(float t, float at, float g)
            {
                // k is the time since this thump began. The 5(1 − e^(−28k)) phase term bends the
                // pitch at the onset, while (1 − e^(−90k)) gives the attack and e^(−15k) the
                // decay.
                float k = t - at;
                if (k < 0f) return 0f;
                return Mathf.Sin(2f * Mathf.PI * g * k + 5f * (1f - Mathf.Exp(-k * 28f))) * (1f - Mathf.Exp(-k * 90f)) * Mathf.Exp(-k * 15f);
            }
            const int length = 27342;
            float[] s = new float[length];
            float peak = 0.0001f;
            for (int i = 0; i < length; i++)
            {
                float t = i / 44100f;
                s[i] = Thump(t, 0f, 54f) + 0.72f * Thump(t, 0.23f, 46f);
                peak = Mathf.Max(peak, Mathf.Abs(s[i]));
            }
            for (int i = 0; i < length; i++) s[i] *= 0.9f / peak;
            AudioClip c = AudioClip.Create("His heartbeat (THE TURN)", length, 1, 44100, false);
            c.SetData(s, 0);
            return c;
        }

        static Texture2D Vignette()
        {
            // The texture is built once and cached in a static field.
            if (_vignette != null) return _vignette;
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "THE TURN red" };
            Color32[] cols = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = (x + 0.5f) / 128f * 2f - 1f;
                    float v = (y + 0.5f) / 128f * 2f - 1f;
                    // r is an ellipse. Because u is weighted by 0.8, the clear middle stretches
                    // wider across than down. Alpha is 0 for r up to 0.35 and 1 from 1.15, so the
                    // centre (r ≈ 0.01) stays clear while the corners (r ≈ 1.34) are fully
                    // covered.
                    float r = Mathf.Sqrt(u * u * 0.8f + v * v);
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1.15f, r));
                    // The pixels are white so that GUI.color alone sets the tint. Apply with true
                    // also makes the texture unreadable from script afterward.
                    cols[y * 128 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            tex.SetPixels32(cols);
            tex.Apply(false, true);
            _vignette = tex;
            return _vignette;
        }

        void EndOverlays()
        {
            // Clears every overlay value, turns off the key light and the eyes, and resets the
            // card time to −1.
            _red = 0f;
            _white = 0f;
            _pulse = 0f;
            _cardAt = -1f;
            SwingDam.ApexRedPulse = 0f;
            KeyOff();
            EyesAway();
            // The spider-sense override is handed back only when this runs during the Card part.
            if (SwingSpiderSense.Override >= 0f && _part == Part.Card) SwingSpiderSense.Override = -1f;
        }

        // ------------------------------------------------------------------
        void OnGUI()
        {
            // Drawing happens only on repaint events and never while Idle. At depth −70, later
            // layers draw over earlier ones: eyes, red, card, flood, then white on top.
            if (UnityEngine.Event.current.type != EventType.Repaint) return;
            if (_part == Part.Idle) return;
            float w = Screen.width, h = Screen.height, k = SwingUI.K;
            GUI.depth = -70;

            if (_eyesOn) DrawEyes();

            if (_red > 0.01f)
            {
                // The vignette's alpha sits between 0.55 and 0.95 of _red, depending on the
                // squared pulse, and a flat red fill is laid over it as well.
                float a = _pulse * _pulse;
                Color oc = GUI.color;
                GUI.color = new Color(0.75f, 0.02f, 0.02f, Mathf.Clamp01(_red * (0.55f + 0.4f * a)));
                GUI.DrawTexture(new Rect(0, 0, w, h), Vignette());
                GUI.color = oc;
                SwingUI.Fill(new Rect(0, 0, w, h), new Color(0.6f, 0f, 0f, _red * (BeamTight + 0.16f * a)));
            }
            if (_part == Part.Card) DrawCard(w, h, k);
            if (_flood > 0.001f) DrawFlood(w, h);
            if (_white > 0.001f) SwingUI.Fill(new Rect(0, 0, w, h), new Color(1f, 1f, 1f, _white));
        }

        // ------------------------------------------------------------------
        static Vector3 H(float u, float y, float v) => SwingDam.ApexAt(u, y, v);

        // ------------------------------------------------------------------
        void PlayBlast()
        {
            // This runs only once, because _blastAsked latches, and never from Float or Cards. The
            // klaxon loop fades out over 3 s before the float begins.
            if (_part == Part.Float || _part == Part.Cards || _blastAsked) return;
            _blastAsked = true;
            SwingSfx.LoopAt("turn_klaxon", 0f, fade: 3f);
            PlayFloat();
            Go(Part.Float);
        }

        // A developer's shortcut straight to THE BLAST.
        public static void DevBlast()
        {
            SwingStoryTurn s = _it;
            // This works only while the static instance exists and the part is one of the five dam
            // parts. Otherwise it logs and stops.
            if (s == null || s._part is not (Part.Walk or Part.Desk or Part.Contained or Part.Escape or Part.Out))
            { Debug.Log("[SWING] the turn · THE BLAST NOW: only inside the dam while THE TURN runs"); return; }
            // The running film is stopped and forgotten, the overlays are cleared and the cage,
            // wheel and clamps are released before the blast, so none of them linger into it.
            // PlayBlast's own guard still applies.
            if (s._film != null && SwingCutscene.Playing) s._film.Stop(false);
            s._film = null;
            s.EndOverlays();
            s.ReleaseWheel();
            s.Uncage();
            SwingDam.ApexClamps(false);
            Log("THE BLAST NOW (a developer's row)");
            s.PlayBlast();
        }
    }
}
