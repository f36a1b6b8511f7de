/*
 * Builds the cutscene timelines for the smoke, apology and empire beats and for the trapdoor drop,
 * moves the story phase from Smoke to Talk and from Drop to Melt, and animates the shark man both
 * at his desk and during his dive. The Append methods and Say share one pattern: each adds shots,
 * timed cues and subtitle lines to lists the caller owns and returns an end time, so beats chain
 * by passing that time on. PlayDrop queues StartFall as a cue. StartFall solves a ballistic arc
 * into the water, and StepFall advances it by dt and calls Splash on entry; Splash and StepFall
 * then schedule Jet and Aboard by name through Invoke. When the trapdoor cutscene ends, Dropped
 * settles its state and saves, while StepSharkArms blends the clap, tap and watch poses that Clap,
 * Tap and Watch switch on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        // ----- the smoke, the apology, the empire ---------------------
        private float AppendSmoke(List<SwingCutscene.Shot> shots, List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float t0, bool apology = false)
        {
            // The eye sits at a fixed spot, and the shot looks 0.3 m under his planned head while
            // focus tracks HisHead live.
            Vector3 eye = W(-10.25f, Yf + 1.62f, 26.15f);
            // Shot length is the gas clip's length from Len plus half a second on each side, never
            // under 3.8 s; if Len gives 3.9 the shot runs 4.9 s.
            float len = Mathf.Max(3.8f, 0.5f + Len("ch2_gas", 3.9f) + 0.5f);
            shots.Add(Sh(t0, len, eye, HisPlannedHead - Vector3.up * 0.3f, 42f, "THE SMOKE", GStep, () => HisHead()));
            Cue(cues, t0 + 0.1f, () => SmokeOn());
            Say(cues, lines, t0 + 0.5f, "ch2_gas", "The dart was only temporary. This will speed up your recovery.", 3.9f);
            // Heal and PowersBack only run as cues inside this shot, so SkipToTalk calls them
            // itself when the smoke is skipped.
            Cue(cues, t0 + DoorH, () =>
            {
                SwingPlayerDamage.Heal();
                Log("the smoke heals him");
            });
            Cue(cues, t0 + 3f, () => PowersBack());
            float end = t0 + len;
            // Callers that ask for the apology get its end time instead, so the next beat starts
            // after the last shot added.
            if (!apology)
            {
                return end;
            }
            return AppendApology(shots, cues, lines, end);
        }

        private float AppendApology(List<SwingCutscene.Shot> shots, List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float t0)
        {
            float len = Len("ch2_apologize", 4.6f);
            // The shot runs one second past the clip, and the returned time includes that second.
            shots.Add(OnHim(t0, len + 1f, 30f, 0.18f, "THE DART"));
            Say(cues, lines, t0 + 0.4f, "ch2_apologize", "I do apologize about the dart. A man like me can't take any chances.", 3f);
            return t0 + len + 1f;
        }

        private float AppendEmpire(List<SwingCutscene.Shot> shots, List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float t0)
        {
            float len = Len("ch2_empire", 3.3f);
            shots.Add(OnHim(t0, len + 0.9f, 34f, 0.2f, "THE EMPIRE"));
            // The slow clap starts with the shot; StepSharkArms fades it in and plays its sound.
            Cue(cues, t0, () => Clap(true));
            Say(cues, lines, t0 + 0.4f, "ch2_empire", "Welcome to the empire. A few things need doing.", 3f);
            return t0 + len + 0.9f;
        }

        private void ToTalk()
        {
            // This only leaves the smoke phase; in any other phase it does nothing.
            if (_phase != Phase.Smoke)
            {
                return;
            }
            // While the player is watching, ending the watch is all this call does.
            if (_watching)
            {
                EndWatch();
                return;
            }

            MapOff();
            LiveHush();
            Powers(true);
            HoldShove(true);
            // Talk state is reset before the phase switches, so the live lines start from the
            // first step.
            _talkStep = 0;
            _talkAt = StairHalfW;
            _cut2 = false;
            _phase = Phase.Talk;
            _phaseT = 0f;
            Clap(true);
            Log("the partner's lines, live: he can listen, or not");
        }

        private void SkipToTalk()
        {
            // The phase is forced back to Smoke before the watch ends, so a later ToTalk passes
            // its phase check.
            if (_watching)
            {
                _phase = Phase.Smoke;
                EndWatch();
                return;
            }
            // Applies what the skipped smoke cues would have done, healing and powers, before
            // switching to talk.
            SwingPlayerDamage.Heal();
            PowersBack();
            ToTalk();
        }

        private void PlayDrop(bool clever = false)
        {
            // Guards against starting the drop twice; Dropped later moves the phase on to Melt.
            if (_phase == Phase.Drop)
            {
                return;
            }
            _phase = Phase.Drop;
            // The three desk poses are switched off so his arms stop being posed before the fall.
            Clap(false);
            Tap(false);
            Watch(false);

            // If the capture point (the motor's position, or HisMark with no motor) is in neither
            // half of the room, ToSpot is called with HisMark.
            Vector3 capAt = _motor != null ? _motor.transform.position : HisMark;
            if (!InPlayersHalf(capAt) && !InHisHalf(capAt))
            {
                ToSpot(HisMark, HisYaw);
            }

            // He is stood on the trap edge before StartFall reads his feet at 0.45 s.
            if (_shark != null)
            {
                _shark.Place(TrapEdge, TrapYaw);
                _shark.LookAway(0f);
            }

            List<SwingCutscene.Shot> drop = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> dropCues = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> dropLines = new List<SwingCutscene.Line>();

            // The optional "Clever." line plays at once, under the trapdoor shot.
            if (clever)
            {
                Say(dropCues, dropLines, 0.02f, "ch2_clever", "Clever.", 1.1f);
            }

            // The trapdoor shot focuses on his head and looks at DiveMid, so the camera follows
            // the arc once StartFall sets it up.
            Vector3 trapFloor = W(-8.45f, Yf + GoneAt, 27.3f);
            drop.Add(Sh(0f, 1f, trapFloor, W(-11.6f, Yf + 1f, 25.9f), NeedleRest, "THE TRAPDOOR", GInset,
                () => SharkHead(), () => DiveMid(), 2.8f));
            // TrapOpen(false) runs at GStep and the fall starts at 0.45 s; every cue time is an
            // offset from the cutscene start.
            Cue(dropCues, GStep, () => TrapOpen(false));
            Cue(dropCues, 0.45f, () => StartFall());

            Vector3 eyeDive = W(-9.75f, Yf - 1.6f, 27.05f);
            // The dive shot starts at 1 s, drops its eye half a metre and keeps looking at
            // DiveMid.
            drop.Add(new SwingCutscene.Shot
            {
                at = 1f, len = DefyHeat, eye = eyeDive, eyeTo = eyeDive + Vector3.down * 0.5f,
                look = W(-12.200001f, Yf - 2.6f, 25.599998f), lookTo = W(-12.6f, WaterY + 1.5f, 25.099998f),
                fov = 64f, aperture = 0f, hand = GStep, ease = 1f,
                lookOn = () => DiveMid(), note = "THE DIVE"
            });
            Vector3 eyeShaft = W(-11.05f, Yf - FuelHeat, 25.9f);
            // The shaft shot starts at 1.85 s and ends at 5.65 s, where HIS CHARGES takes over.
            drop.Add(new SwingCutscene.Shot
            {
                at = 1.85f, len = 3.8f, eye = eyeShaft, eyeTo = eyeShaft + Vector3.down * GStep,
                look = W(-12.200001f, WaterY + 0.6f, 25.15f), lookTo = W(-11.6f, WaterY + 0.4f, 26.699999f),
                fov = 62f, aperture = 0f, hand = FuelHeat, ease = 1f, note = "DOWN THE SHAFT"
            });

            Vector3 onTheBox = W(-6.2f, Yf + 1.75f, 24.300001f);
            drop.Add(Sh(5.65f, 3.1f, onTheBox, W(-22.5f, Yf + 4.6f, 28.4f), 56f,
                "HIS CHARGES", 0.25f, null, null, 0f));
            // The wreck cue at 5.95 s falls inside HIS CHARGES (5.65 to 8.75 s), and the guards
            // leave at 9.2 s, inside SEALED (8.75 to 10.35 s).
            Cue(dropCues, 5.95f, () => Wreck(false));
            Cue(dropCues, 9.2f, () => GuardsAway());

            Vector3 onTheHook = W(-1.6f, Yf + 1.55f, 25.7f);
            drop.Add(Sh(8.75f, 1.6f, onTheHook, W(-3.5f, Yf + 1.15f, IZ0), 44f,
                "SEALED", GInset, null, null, 0f));

            // Music stays hushed until Dropped clears the flag.
            SwingMusic.Hush = true;
            // The point given to Play switches at 5.6 s of playback, just before HIS CHARGES, and
            // the null check covers calls made before Play has returned and set _cut. Dropped is
            // passed for both trailing callbacks, and its phase check makes any second call do
            // nothing.
            _cut = SwingCutscene.Play("the warehouse: the trapdoor", drop, dropCues, dropLines,
                () => (_cut != null && _cut.Now > 5.6f) ? W(-6f, Yf + 1.6f, 27f) : W(-11.6f, Yf - 2f, TZ), Dropped, Dropped)
                .Fades(0.01f, 0.3f);
            Log("the trapdoor: he goes");
        }

        // where the dive is "looking"
        private Vector3 DiveMid()
        {
            // With no shark the camera looks at a fixed point; before the fall it looks one metre
            // above his feet, the same point StartFall uses as the arc's start.
            if (_shark == null)
            {
                return W(-11.6f, Yf, TZ);
            }
            if (!_falling)
            {
                return _shark.Feet + Vector3.up * 1f;
            }
            // This uses the same airborne formula as StepFall but without the in-water bob, so
            // after entry it keeps extending the arc below the surface.
            return _dive0 + _diveV0 * _diveT + Physics.gravity * (_diveT * _diveT) * 0.5f;
        }

        private void StartFall()
        {
            if (_shark == null)
            {
                return;
            }
            // _diveIn, _diveT and the start point are reset so StepFall begins a fresh arc.
            _falling = true;
            _diveIn = false;
            _diveT = 0f;
            // The arc tracks a point one metre above his feet, and StepFall places the rig one
            // metre back from it.
            _dive0 = _shark.Feet + Vector3.up * 1f;
            Vector3 into = W(-12.8f, WaterY + 0.95f, 25.05f);
            float g = -Physics.gravity.y;
            float drop = _dive0.y - into.y;
            // Solves y0 + DoorH·t − g·t²/2 = entry height for the positive root, with DoorH as the
            // upward launch speed; with DoorH 0, g 9.81 and a drop of 4.905 m, t =
            // sqrt(96.24)/9.81 = 1 s.
            float tBody = (DoorH + Mathf.Sqrt(DoorH * DoorH + 2f * g * drop)) / g;
            // Horizontal speed is the flat offset divided by that time, so both axes reach the
            // entry point together.
            Vector3 outw = into - _dive0; outw.y = 0f;
            _diveV0 = outw / tBody + Vector3.up * DoorH;
            // Facing falls back to _face applied to back when the start is straight above the
            // entry point, which keeps the cross product below non-zero.
            Vector3 face = outw.sqrMagnitude > 0.0001f ? outw.normalized : _face * Vector3.back;
            _diveRight = Vector3.Cross(Vector3.up, face).normalized;
            _diveUp = Vector3.up;
            SwingSfx.Scene("swing_whoosh", _dive0, StairHalfW, 6f, 22000f);
            SwingSfx.Scene("cloth_turn", _dive0, 0.6f, 4f, 22000f);
            Log(string.Format("the dive: {0:0.00} s down the shaft, in at {1:0.0} m/s", tBody, (_diveV0 + Physics.gravity * tBody).magnitude));
        }

        private void StepFall(float dt)
        {
            // Runs only between StartFall and the end of the bob, and only when a rig exists.
            if (!_falling || _shark == null || _shark.Rig == null)
            {
                return;
            }
            _diveT += dt;
            Vector3 g = Physics.gravity;
            // Position and velocity come from the closed form for the elapsed time rather than
            // step by step, so frame rate cannot drift the arc.
            Vector3 pos = _dive0 + _diveV0 * _diveT + g * (_diveT * _diveT) * 0.5f;
            Vector3 vel = _diveV0 + g * _diveT;

            // After entry the arc is dropped and he bobs along his last up axis by 4t(1−t), capped
            // at 1.4 m; at 0.25 s that is 0.75 m and at 0.5 s a full metre, after which he sinks
            // below the entry point.
            if (_diveIn)
            {
                _diveInT += dt;
                pos = _diveEntryMid + _diveUp * Mathf.Min(1.4f, _diveInT * 4f * (1f - _diveInT));
                // Once the bob has lasted FireAfter seconds he is hidden and Aboard runs 0.6 s
                // later; Invoke finds Aboard by name, so renaming it breaks this without an error.
                if (_diveInT > FireAfter)
                {
                    _falling = false;
                    _shark.Show(false);
                    Invoke("Aboard", 0.6f);
                    return;
                }
            }

            // His body axis follows the velocity, tilted a quarter of the way toward straight
            // down, and over the first 0.22 s it blends in from upright so the dive tips over
            // rather than snapping.
            Vector3 to = vel.sqrMagnitude > 0.0001f ? vel.normalized : Vector3.down;
            to = Vector3.Slerp(to, Vector3.down, 0.25f);
            float open = Smooth01(_diveT / 0.22f);
            // The up axis freezes at entry, which keeps the bob and the arms lined up with the
            // splash.
            if (!_diveIn) { _diveUp = Vector3.Slerp(Vector3.up, to, open); }
            Vector3 face = Vector3.Cross(_diveRight, _diveUp);
            if (face.sqrMagnitude < 0.0001f) { face = _face * Vector3.back; }
            Quaternion rot = Quaternion.LookRotation(face.normalized, _diveUp);
            // The rig root sits one metre back along his up axis from the simulated point.
            Vector3 at = pos - rot * (Vector3.up * 1f);

            _shark.Place(at, _shark.Yaw);
            SwingProceduralRig rig = _shark.Rig;
            rig.transform.SetPositionAndRotation(at, rot);

            if (rig.BoneUpperBody != null && rig.BoneShoulderL != null && rig.BoneShoulderR != null)
            {
                Vector3 fwd = rot * Vector3.right;
                Vector3 up = rot * Vector3.up;
                Vector3 behind = rot * Vector3.forward;
                // Whichever shoulder lies toward fwd is treated as the near arm, so the pose holds
                // however the rig's left and right are built.
                bool headIsR = Vector3.Dot(rig.BoneShoulderR.position - rig.BoneShoulderL.position, fwd) >= 0f;
                Transform near = headIsR ? rig.BoneShoulderR : rig.BoneShoulderL;
                Transform nearElbow = headIsR ? rig.BoneElbowR : rig.BoneElbowL;
                Transform far = headIsR ? rig.BoneShoulderL : rig.BoneShoulderR;
                Transform farElbow = headIsR ? rig.BoneElbowL : rig.BoneElbowR;
                Vector3 neck = at + up * 2.12f + behind * 0.06f;
                // The arms start rising GInset seconds into the fall and reach over the head to
                // either side of a point 2.12 m up his axis.
                float armNow = Smooth01((_diveT - GInset) / 0.25f);
                ArmTo(rig.BoneUpperBody, near, nearElbow, neck + fwd * 0.035f, (fwd - behind * 0.3f).normalized, _pmR, armNow);
                ArmTo(rig.BoneUpperBody, far, farElbow, neck - fwd * 0.035f, (-fwd - behind * 0.3f).normalized, _pmL, armNow);
            }

            // Entry triggers once, when the point 1.15 m up his axis reaches WaterY plus GInset
            // while he is still falling.
            if (!_diveIn && ((pos + _diveUp * 1.15f).y <= WaterY + GInset) && vel.y < 0f)
            {
                _diveIn = true;
                _diveInT = 0f;
                _diveEntryMid = pos;
                Splash(pos + _diveUp * 1.15f, vel.magnitude);
            }
        }

        private void Aboard()
        {
            // Plays the hatch sound at the shaft's water point before SubLeave.
            SwingSfx.Scene("case_slam", W(-11.6f, WaterY + 1.35f, TZ), 1f, 10f, 22000f);
            SubLeave();
            Log("in under the water, in at the hatch: the submarine goes");
        }

        private void FilmTheShark()
        {
            // Does nothing while another cutscene plays or before the set exists.
            if (SwingCutscene.Playing || _set == null)
            {
                return;
            }
            Vector3 eye = W(-10.950001f, Yf - GStep, 26.05f);
            // The camera tracks a point StairHalfW above the player's motor, or a fixed water
            // point when there is no motor.
            System.Func<Vector3> on = () => _motor != null ? _motor.transform.position + Vector3.up * StairHalfW
                : W(-11.6f, WaterY, TZ);
            List<SwingCutscene.Shot> film = new List<SwingCutscene.Shot>();
            film.Add(new SwingCutscene.Shot
            {
                at = 0f, len = 3.2f, eye = eye, eyeTo = eye + Vector3.down * 0.1f,
                look = W(-11.6f, WaterY + 1.5f, TZ), lookTo = W(-11.6f, WaterY + 0.5f, TZ),
                lookOn = on, fov = 66f, aperture = 0f, hand = 0.25f, note = "THE SHARK"
            });
            // No cues, no subtitles and no callbacks; the point passed to Play is fixed above the
            // water.
            SwingCutscene.Play("the warehouse: the shark", film, new List<SwingCutscene.Cue>(), null,
                () => W(-11.6f, WaterY + 2f, TZ), null, null).Fades(0.01f, 0.3f);
        }

        private void Splash(Vector3 at, float speed)
        {
            // Only the horizontal position of the passed point is kept; the height is pinned just
            // above the water level.
            at.y = W(0f, WaterY, 0f).y + 0.02f; // the surface
            SwingSfx.Scene("splash", at, 1.3f, 14f, 22000f);
            SwingSfx.Scene("submerge", at, 1f, 10f, 22000f);

            // The spray system is made once, parented to the set, and reused by every later splash
            // and Jet.
            if (_spray == null)
            {
                GameObject go = new GameObject("His dive's spray");
                go.transform.SetParent(_set, false);
                _spray = go.AddComponent<ParticleSystem>();
                // It is stopped and cleared before it is configured, then played with emission
                // off, so particles appear only through Emit.
                _spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = _spray.main;
                main.loop = false;
                main.playOnAwake = false;
                main.maxParticles = 300;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startSpeed = 0f;
                main.gravityModifier = 1.1f;
                ParticleSystem.EmissionModule em = _spray.emission;
                em.enabled = false; // we emit by hand
                ParticleSystem.ShapeModule shape = _spray.shape;
                shape.enabled = false;
                ParticleSystem.ColorOverLifetimeModule col = _spray.colorOverLifetime;
                col.enabled = true;
                // Colour stays white over each particle's lifetime while alpha fades from 0.95 to
                // 0, scaling each particle's own start colour.
                Gradient g = new Gradient();
                g.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(g);
                ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = SwingSmokeSprite.Material;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _spray.Play();
            }

            // Entry speed scales the spray: force is speed/14 clamped to 0..1, so the speed factor
            // runs from 0.6 to 1.2 and is 0.9 at 7 m/s.
            float force = Mathf.Clamp01(speed / 14f);
            ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < 70; i++)
            {
                // The first 26 of the 70 particles form a near-vertical column; the other 44 fly
                // out in a ring at random headings.
                bool up = i < 26;
                Vector3 dir;
                if (up)
                {
                    dir = new Vector3(UnityEngine.Random.Range(-0.12f, FuelHeat), 1f, UnityEngine.Random.Range(-0.12f, FuelHeat));
                }
                else
                {
                    Vector2 flat = UnityEngine.Random.insideUnitCircle.normalized;
                    dir = new Vector3(flat.x, UnityEngine.Random.Range(0.6f, 1.1f), flat.y);
                }
                dir = dir.normalized;
                ep.position = at + new Vector3(UnityEngine.Random.Range(-0.12f, FuelHeat), 0f, UnityEngine.Random.Range(-0.12f, FuelHeat));
                ep.velocity = dir * (up ? UnityEngine.Random.Range(3.5f, 6.5f) : UnityEngine.Random.Range(1.6f, 3.2f)) * (0.6f + 0.6f * force);
                ep.startSize = up ? UnityEngine.Random.Range(FuelHeat, 0.3f) : UnityEngine.Random.Range(0.18f, 0.42f);
                ep.startLifetime = UnityEngine.Random.Range(0.6f, OffR);
                ep.startColor = new Color(0.86f, 0.95f, 0.95f, UnityEngine.Random.Range(0.6f, 0.95f));
                _spray.Emit(ep, 1);
            }
            for (int i = 0; i < 14; i++)
            {
                Bubble(at + new Vector3(UnityEngine.Random.Range(-0.7f, 0.7f), 0f, UnityEngine.Random.Range(-0.7f, 0.7f)));
            }
            // A second burst follows from Jet after 0.25 s, again looked up by name.
            Invoke("Jet", 0.25f);
        }

        private void Jet()
        {
            if (_spray == null)
            {
                return;
            }
            // Jet fires from the fixed entry point StartFall aimed at, not from where the splash
            // landed: 18 fast upward particles and 10 bubbles.
            Vector3 mouth = W(-12.8f, WaterY + 0.02f, 25.05f);
            ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < 18; i++)
            {
                ep.position = mouth;
                ep.velocity = new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(3f, 5f), UnityEngine.Random.Range(-0.3f, 0.3f));
                ep.startSize = UnityEngine.Random.Range(0.1f, 0.22f);
                ep.startLifetime = UnityEngine.Random.Range(0.5f, 0.9f);
                ep.startColor = new Color(0.9f, 0.97f, 0.97f, 0.9f);
                _spray.Emit(ep, 1);
            }
            for (int i = 0; i < 10; i++)
            {
                Bubble(mouth + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0f, UnityEngine.Random.Range(-0.5f, 0.5f)));
            }
        }

        private void Dropped()
        {
            // Acts only in the drop phase, so a repeated callback after the phase has moved to
            // Melt does nothing.
            if (_phase != Phase.Drop)
            {
                return;
            }
            // If a watch is running, it ends and this call stops there, leaving the phase at Drop.
            if (_watching)
            {
                EndWatch();
                return;
            }
            // Settles the end state the same way whether or not every cue ran: fall stopped, shark
            // hidden, TrapOpen(true), wreck applied once, guards away.
            _falling = false;
            if (_shark != null) { _shark.Show(false); }
            // The sub is sent off only if it is still active and _subT is below zero.
            if (_sub != null && _sub.gameObject.activeSelf && _subT < 0f)
            {
                SubGone();
            }
            TrapOpen(true);
            if (!_wrecked)
            {
                Wreck(true);
            }
            GuardsAway();
            SwingMusic.Hush = false;

            // If Defied, the DefyArm path runs; otherwise FIRE is handed over for the glass.
            Powers(true);
            if (Defied)
            {
                DefyArm(false);
            }
            else
            {
                HandFire();
            }
            HoldShove(true);
            // Checkpoint: _at is set to 2 before Save, then the phase moves to Melt with its timer
            // reset.
            _at = 2;
            Save();
            _phase = Phase.Melt;
            _phaseT = 0f;
            Log("he's gone: BREAK THROUGH THE GLASS · checkpoint");
        }

        // lend FIRE to cut the glass, if the player doesn't have it
        private void HandFire()
        {
            // Nothing to do while watching or when FIRE is already selected.
            if (_watching || SwingAbilityWheel.SelectedName == "FIRE")
            {
                return;
            }
            // If the story grants FIRE or the wheel is not story-locked, FIRE is simply selected;
            // otherwise it is lent once, with _had taking the out value from Hand.
            if (SwingAbilityWheel.StoryHas("FIRE") || !SwingAbilityWheel.StoryLocked)
            {
                SwingAbilityWheel.Reselect("FIRE");
            }
            else if (!_lent)
            {
                _lent = SwingAbilityWheel.Hand("FIRE", out _had);
            }
            // Pulses the FIRE slot for 6 s whenever the first check is passed.
            SwingAbilityWheel.Pulse("FIRE", 6f);
        }

        // ----- cameras ----------------------------------------------
        private SwingCutscene.Shot Establish(float at, float len)
        {
            // Wide shot from the station toward the office, with focus following his head.
            Vector3 station = W(-1.5f, Yf + 1.75f, 24f);
            Vector3 look = W(-10.5f, Yf + 1.35f, 28.25f);
            return Sh(at, len, station, look, 44f, "THE OFFICE", 0.45f, () => SharkHead(), null, 3.5f);
        }

        private SwingCutscene.Shot Monitors(float at, float len)
        {
            Vector3 by = W(-11.05f, Yf + 1.42f, 29.5f);
            Vector3 look = W(-11.6f, Yf + 1.12f, 31.14f);
            // Focus stays on a fixed point that matches the look target at the monitors.
            return Sh(at, len, by, look, 36f, "HIS MONITORS", 0.08f, () => W(-11.6f, Yf + 1.12f, 31.14f), null, 2f);
        }

        private SwingCutscene.Shot OnHim(float at, float len, float fov, float push, string note, float fovTo = -1f)
        {
            // Eye height is matched to his planned head so the shot is level, then look and focus
            // follow his live head, with the look FuelHeat below it.
            Vector3 head = SharkPlannedHead;
            Vector3 eye = W(-8.55f, 0f, 27.150002f);
            eye.y = head.y + 0.02f;
            return Sh(at, len, eye, head - Vector3.up * FuelHeat, fov, note, push, () => SharkHead(), () => SharkHead() - Vector3.up * FuelHeat, 2.8f, 0.1f, fovTo);
        }

        private SwingCutscene.Shot OnOurMan(float at, float len, string note)
        {
            // Same level framing for the player's character, at a fixed 32° with focus on HisHead.
            Vector3 head = HisPlannedHead;
            Vector3 eye = W(-8f, 0f, 26.800001f);
            eye.y = head.y + 0.03f;
            return Sh(at, len, eye, head - Vector3.up * FuelHeat, 32f, note, 0.08f, () => HisHead());
        }

        private SwingCutscene.Shot TwoShot(float at, float len, string note)
        {
            // Fixed two-shot with no tracking.
            return Sh(at, len, W(-8.8f, Yf + 1.55f, 23.65f), W(GXm, Yf + 1.3f, 27.95f), 46f, note,
                0.1f, null, null, 6f);
        }

        private SwingCutscene.Shot Sh(float at, float len, Vector3 eye, Vector3 look, float fov, string note,
            float push = 0, Func<Vector3> focusOn = null, Func<Vector3> lookOn = null, float aperture = 2.8f,
            float hand = 0.1f, float fovTo = -1f)
        {
            // push slides the end eye along the view line by that many metres: eye (0,0,0), look
            // (0,0,10) and push 0.2 give eyeTo (0,0,0.2); a negative value pulls back and zero
            // holds still.
            Vector3 to = push != 0f ? eye + (look - eye).normalized * push : eye;
            // The look target stays fixed unless lookOn supplies a live one.
            return new SwingCutscene.Shot { at = at, len = len, eye = eye, eyeTo = to, look = look, lookTo = look,
                fov = fov, fovTo = fovTo, aperture = aperture, focusOn = focusOn, lookOn = lookOn, hand = hand, ease = 1f, note = note };
        }

        private static void Cue(List<SwingCutscene.Cue> cues, float at, Action act)
        {
            // at is in seconds from the cutscene start.
            cues.Add(new SwingCutscene.Cue { at = at, act = act });
        }

        private float Say(List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float at, string clip, string text,
            float dflt = 3f)
        {
            // The subtitle lasts the clip's length from Len, and the returned end time lets
            // callers chain lines.
            float len = Len(clip, dflt);
            // The voice cue is flagged as sound, and the matching subtitle goes in lines at the
            // same time.
            cues.Add(new SwingCutscene.Cue
            {
                at = at, sound = true,
                act = () => Voice(clip)
            });
            lines.Add(new SwingCutscene.Line
            {
                at = at, len = len, who = "THE SHARK MAN", text = text, colour = SharkC
            });
            return at + len;
        }

        // ----- the two of you ---------------------------------------
        private void Clap(bool on)
        {
            // Only the target is set; StepSharkArms eases the weight toward it.
            _clapOn = on;
        }

        private void Tap(bool on)
        {
            // Turning tapping on restarts its clock so all three taps replay.
            _tapOn = on;
            if (on)
            {
                _tapT = 0f;
            }
        }

        private void Watch(bool on)
        {
            _watchOn = on;
            if (_shark == null)
            {
                return;
            }
            // When watching, he turns his head to his left wrist; otherwise he looks back at the
            // player's head.
            if (on)
            {
                _shark.LookAt(() => WristL(), GStep, 200f);
            }
            else
            {
                _shark.LookAt(() => HisHead(), 0.2f, 200f);
            }
        }

        private Vector3 WristL()
        {
            SwingProceduralRig r = _shark != null ? _shark.Rig : null;
            // Falls back to 0.3 m under his head when the rig or wrist bone is missing.
            return r != null && r.BoneWristL != null ? r.BoneWristL.position : (SharkHead() - Vector3.up * 0.3f);
        }

        private void StepSharkArms(float dt)
        {
            // If he is absent, disabled, down or falling, the weights drop to zero at once with no
            // blend out, so poses later ease in from zero.
            if (_shark == null || !_shark.isActiveAndEnabled || _shark.Down || _falling)
            {
                _clapW = _tapW = _watchW = 0f;
                return;
            }
            // Each weight moves toward its flag at a fixed rate; the tap weight goes from 0 to 1
            // in 0.3 s.
            _clapW = Mathf.MoveTowards(_clapW, _clapOn ? 1f : 0f, dt / FireAfter);
            _tapW = Mathf.MoveTowards(_tapW, _tapOn ? 1f : 0f, dt / 0.3f);
            _watchW = Mathf.MoveTowards(_watchW, _watchOn ? 1f : 0f, dt / FireAfter);
            // With every weight near zero there is no arm work this frame.
            if (_clapW <= 0.001f && _tapW <= 0.001f && _watchW <= 0.001f)
            {
                return;
            }
            SwingProceduralRig rig = _shark.Rig;
            if (rig == null || !rig.RigBuilt || rig.BoneUpperBody == null
                || rig.BoneShoulderL == null || rig.BoneShoulderR == null)
            {
                return;
            }
            // Yaw 0 gives fwd +z and right +x; yaw 90 gives fwd +x and right −z.
            float yrad = _shark.Yaw * Mathf.Deg2Rad;
            Vector3 fwd = new Vector3(Mathf.Sin(yrad), 0f, Mathf.Cos(yrad));
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
            // Picks which rig shoulder lies on his right, as the dive does.
            bool rIsRight = Vector3.Dot(rig.BoneShoulderR.position - rig.BoneShoulderL.position, right) >= 0f;
            Transform uR = rIsRight ? rig.BoneShoulderR : rig.BoneShoulderL;
            Transform eR = rIsRight ? rig.BoneElbowR : rig.BoneElbowL;
            Transform uL = rIsRight ? rig.BoneShoulderL : rig.BoneShoulderR;
            Transform eL = rIsRight ? rig.BoneElbowL : rig.BoneElbowR;
            Vector3 feet = _shark.Feet;

            Vector3 chest = feet + Vector3.up * 1.28f + fwd * 0.3f;
            // one clap every 1.15 s
            float prior = _clapPh;
            // The phase wraps every 1.15 s, and the clap sound plays on the frame it wraps, but
            // only once clapping is almost fully faded in.
            _clapPh = (_clapPh + dt / 1.15f) % 1f;
            if (_clapOn && _clapW > 0.9f && _clapPh < prior)
            {
                SwingSfx.Scene("slow_clap", chest, 0.95f, 7f, 22000f);
            }
            // Hands part over the first 28% of a cycle, hold, and close over the last 26%; at
            // phase 0.14, half is Smooth01(0.5). The hands sit 2·hang apart and are nearest at the
            // wrap, when the sound plays.
            float half = _clapPh < 0.28f ? Smooth01(_clapPh / 0.28f)
                : (_clapPh > 0.74f ? Smooth01((1f - _clapPh) / 0.26f) : 1f);
            float hang = OffRound + 0.2f * half;
            Vector3 clap = chest + right * hang;
            Vector3 handOn = chest - right * hang;
            Vector3 hand = clap;
            if (_tapW > 0.001f)
            {
                _tapT += dt;
                Vector3 wrist = L(feet);
                Vector3 onDesk = W(-9.63f, Yf + 1.28f, wrist.z + ChargeRate);
                Vector3 outT = _face * Vector3.right;
                float tap = 0f;
                // Three taps land at 0.45, 0.79 and 1.13 s after Tap(true); each one presses the
                // hand down within its window, and its sound plays on the frame its time passes
                // zero.
                for (int i = 0; i < 3; i++)
                {
                    float ph = _tapT - (0.45f + i * 0.34f);
                    if (ph > -0.12f && ph < FuelHeat)
                    {
                        tap = Mathf.Max(tap, 1f - Mathf.Abs(ph) / FuelHeat);
                    }
                    if (ph >= 0f && ph - dt < 0f)
                    {
                        SwingSfx.Scene("impact_plastic", onDesk, FireAfter, 4f, 22000f);
                    }
                }
                // At rest the hand hovers 0.06 m off the desk point along the side axis; a full
                // tap puts it on the point.
                hand = onDesk - outT * (0.06f * (1f - tap));
            }

            Vector3 watching = feet + Vector3.up * 1.5f + fwd * 0.27f + right * 0.08f;
            // The right arm is driven by clap or tap and the left by clap or watch; a pose only
            // takes over a hand when its weight is above the clap's.
            float wClap = Mathf.Max(_clapW, _tapW);
            float wWatch = Mathf.Max(_clapW, _watchW);
            Vector3 goalR = _tapW > _clapW ? Vector3.Lerp(clap, hand, _tapW) : clap;
            Vector3 goalL = _watchW > _clapW ? Vector3.Lerp(handOn, watching, _watchW) : handOn;
            Vector3 dirR = (right - Vector3.up * 0.7f - fwd * 0.25f).normalized;
            Vector3 dirL = (-right - Vector3.up * 0.7f - fwd * 0.25f).normalized;
            ArmTo(rig.BoneUpperBody, uR, eR, goalR, dirR, _pmR, Smooth01(wClap));
            ArmTo(rig.BoneUpperBody, uL, eL, goalL, dirL, _pmL, Smooth01(wWatch));
        }
    }
}
