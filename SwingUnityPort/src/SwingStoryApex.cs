/*
 * Runs the finale's jet passes and the closing fight on the dam. StepJets starts a pass through
 * NextPass when its timer is due, then moves each jet on a straight line through its stored point,
 * fires one cannon burst and plays a flyby. ClearJetLine picks a flight line that JetFlightClear
 * accepts, and falls back to RoofsAlong and Slab to lift the line over buildings. On the dam,
 * StartDamEnding resets the fight state, and StartDamCombo with DamComboStep plays a timed attack
 * in animal forms that EndDamForms clears. Static members read the single instance _it, so other
 * code can ask whether the rival can be locked, hurt, aimed or thrown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;
using static Swing.UnityPort.SwingLockOn;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, IThing
    {
        // Finds a clear line for a jet pass: as asked first, then along the street or face,
        // turned across it, higher up, from the other side, and last lifted over every roof.
        string ClearJetLine(ref Vector3 c, ref Vector3 dir, float behind, float ahead)
        {
            Vector3 up = Vector3.up;
            Vector3 flat = FlatDir(dir);
            // Pitch is rise over horizontal run, clamped to ±0.2; a dir of (0, 0.5, 1) gives 0.5,
            // which clamps to 0.2. The 0.05 floor keeps a near-vertical dir from dividing by
            // almost zero.
            float pitch = Mathf.Clamp(dir.y / Mathf.Max(0.05f, new Vector2(dir.x, dir.z).magnitude), -0.2f, 0.2f);
            Vector3 along = flat;
            Vector3 side = Vector3.Cross(up, flat);
            string what = "its line";
            // Picks the axis the later tries follow: the street axis on a street, the face's side
            // and normal off the sea when a shape exists, and otherwise the jet's own flat heading
            // with its perpendicular.
            if (_part == Part.Street && _streetSet != null)
            {
                along = FlatDir(_streetSet.axis);
                side = Vector3.Cross(up, along);
                what = "the street";
            }
            else if (_part != Part.Sea && _shape != null)
            {
                along = _faceSide;
                side = _faceN;
                what = "the face";
            }
            // Flips the axis to point the same way as the requested heading, so every fallback
            // still flies roughly where it was asked to.
            if (Vector3.Dot(along, flat) < 0f) along = -along;

            Vector3 start = c;
            Vector3 flight;
            // Each test checks the span from behind metres back to ahead metres on through the
            // point. Only the direction changes here, so c stays as given.
            if (Clear(start, flat, pitch, out flight))
            {
                dir = flight;
                return "as asked";
            }
            // A level retry is worth a test only when the pitch is not already near zero.
            if (Mathf.Abs(pitch) > 0.005f && Clear(start, flat, 0f, out flight))
            {
                dir = flight;
                return "as asked, level";
            }

            // When the axis already matches the heading within a degree, the zero offset would
            // repeat the first test, so it is skipped.
            bool turned = Vector3.Angle(along, flat) > 1f;
            // Each step is metres out along side (x) and metres up (y) from the start. The first
            // step that clears moves the centre there.
            foreach (Vector2 step in new[] { new Vector2(0f, 0f), new Vector2(6f, 4f), new Vector2(-3f, 8f), new Vector2(12f, 14f), new Vector2(22f, 8f) })
            {
                if (step == Vector2.zero && !turned) continue;
                Vector3 at = start + side * step.x + up * step.y;
                if (Clear(at, along, pitch, out flight))
                {
                    c = at;
                    dir = flight;
                    // A step of (6, 4) on a street returns "along the street, 6 m out and 4 m up".
                    return "along " + what + (step == Vector2.zero ? "" : ", " + step.x.ToString("0") + " m out and " + step.y.ToString("0") + " m up");
                }
            }

            // Yaws the axis both ways, nearer angles first, keeping the original centre.
            foreach (float turn in new[] { 25f, -25f, 45f, -45f })
            {
                Vector3 across = Quaternion.Euler(0f, turn, 0f) * along;
                if (Clear(start, across, pitch, out flight))
                {
                    dir = flight;
                    return "across the avenue, turned " + turn.ToString("0") + " degrees";
                }
            }

            // Keeps the requested flat heading and only raises the centre.
            foreach (float rise in new[] { 25f, 45f, 70f })
            {
                if (Clear(start + up * rise, flat, pitch, out flight))
                {
                    c = start + up * rise;
                    dir = flight;
                    return "higher over the roofs, " + rise.ToString("0") + " m up";
                }
            }

            // Flies the axis the opposite way. The zero offset is tried here even when the axis
            // matched the heading.
            foreach (Vector2 step in new[] { new Vector2(0f, 0f), new Vector2(6f, 4f), new Vector2(12f, 14f), new Vector2(0f, 25f), new Vector2(0f, 45f) })
            {
                Vector3 at = start + side * step.x + up * step.y;
                if (Clear(at, -along, pitch, out flight))
                {
                    c = at;
                    dir = flight;
                    return "from the other side" + (step == Vector2.zero ? "" : ", " + step.x.ToString("0") + " m out and " + step.y.ToString("0") + " m up");
                }
            }

            // Last resort, used when no candidate cleared: keep the requested heading and lift the
            // centre.
            Vector3 line = JetDir(flat, pitch);
            // dip is how far the lower end of the line falls below the centre, and is zero or
            // negative. With line.y 0.04 and behind 300 it is -12, so subtracting it raises the
            // centre enough for the low end to clear.
            float dip = Mathf.Min(0f, Mathf.Min(-line.y * behind, line.y * ahead));
            float roofs = RoofsAlong(start - line * behind, start + line * ahead, 8f);
            Vector3 lifted = start;
            // Example: roofs at 100 m and a dip of -12 give 132 m, unless the start is already
            // higher.
            lifted.y = Mathf.Max(start.y, roofs + 8f + 12f - dip);
            // Up to eight more 30 m raises, so at most 240 m above the first lift. The last height
            // is used even if it still fails the test.
            for (int tries = 0; tries < 8 && !JetFlightClear(lifted - line * behind, lifted + line * ahead, 8f); tries++)
                lifted.y += 30f;
            c = lifted;
            dir = line;
            return "lifted over the roofs, " + (lifted.y - start.y).ToString("0") + " m up (nothing round it clear)";

            // Shapes the heading and tilt into a flight direction with JetDir, then tests the
            // segment around p. It uses behind and ahead from the enclosing call.
            bool Clear(Vector3 p, Vector3 heading, float tilt, out Vector3 result)
            {
                result = JetDir(heading, tilt);
                return JetFlightClear(p - result * behind, p + result * ahead, 8f);
            }
        }

        // Highest roof (in world metres) within r of the segment a-b.
        static float RoofsAlong(Vector3 a, Vector3 b, float r)
        {
            // The segment and padding are multiplied by U before they are tested against the
            // boxes, and box tops are divided by U on the way back.
            float x0 = a.x * U, z0 = a.z * U;
            float dx = (b.x - a.x) * U, dz = (b.z - a.z) * U;
            float pad = r * U;
            float highest = 0f;
            IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
            for (int i = 0; i < boxes.Count; i++)
            {
                SwingCityBoxes.Box box = boxes[i];
                float top = box.top / U;
                // Only a taller box can change the answer, so shorter ones skip the intersection
                // test.
                if (top <= highest) continue;
                // Clips the segment's parameter range [0, 1] against the padded box on x, then on
                // z. Height is ignored, and the result is 0 when no box is touched.
                float t0 = 0f, t1 = 1f;
                if (Slab(x0, dx, box.MinX - pad, box.MaxX + pad, ref t0, ref t1)
                    && Slab(z0, dz, box.MinZ - pad, box.MaxZ + pad, ref t0, ref t1))
                    highest = top;
            }
            return highest;
        }

        /// <summary>
        /// One axis of a slab test. It narrows [t0, t1] to the part of p + t·d inside [lo, hi], and
        /// returns false once the range is empty.
        /// </summary>
        static bool Slab(float p, float d, float lo, float hi, ref float t0, ref float t1)
        {
            // A segment that does not move on this axis is either inside the slab for its whole
            // length or never, and t is left unchanged.
            if (Mathf.Abs(d) < 1e-05f) return p >= lo && p <= hi;
            float a = (lo - p) / d;
            float b = (hi - p) / d;
            // A negative d reverses which bound is met first. For p 0, d 10, lo 2, hi 5 the result
            // is a 0.2 and b 0.5, so t0 becomes 0.2 and t1 becomes 0.5.
            if (a > b) { float swap = a; a = b; b = swap; }
            t0 = Mathf.Max(t0, a);
            t1 = Mathf.Min(t1, b);
            return t0 <= t1;
        }

        void StepJets(float dt, Vector3 me)
        {
            float now = Time.time;
            // A new pass starts only when no jet is alive, the timer has run out, the army is
            // fighting and not leaving, and FoeOk holds.
            if (!_armyLeaving && ArmyFights && _jets.Count == 0 && now >= _jetNext && FoeOk)
                NextPass(me);
            // The loop runs backwards so that RemoveAt does not skip the next jet.
            for (int i = _jets.Count - 1; i >= 0; i--)
            {
                Jet jet = _jets[i];
                // Rigs destroyed elsewhere are dropped from the list without further work.
                if (jet.rig == null || !jet.rig.root)
                {
                    _jets.RemoveAt(i);
                    continue;
                }
                // since is measured from jet.tClose and is negative before it. The jet sits at
                // jet.c at that moment and is destroyed once since passes jet.half.
                float since = now - jet.tClose;
                if (since > jet.half)
                {
                    Destroy(jet.rig.root.gameObject);
                    _jets.RemoveAt(i);
                    continue;
                }
                Vector3 pos = jet.c + jet.dir * (jet.speed * since);
                // A slow sideways roll of up to 14 degrees, repeating about every 9 seconds.
                float bank = 14f * Mathf.Sin(since * 0.7f);
                jet.rig.root.SetPositionAndRotation(pos, Quaternion.LookRotation(jet.dir, Vector3.up) * Quaternion.Euler(0f, 0f, bank));
                // The product of the two sines stays in [-1, 1], so flicker stays between 0.8 and
                // 1.0.
                float flicker = 0.9f + 0.1f * Mathf.Sin(now * 53f) * Mathf.Sin(now * 31f);
                foreach (Transform flame in jet.rig.flames)
                    if (flame) flame.localScale = new Vector3(1f, 1f, 5.2f * flicker);
                if (jet.rig.flameMat) jet.rig.flameMat.color = new Color(1f, 0.62f, 0.3f, 0.75f * flicker);

                // The target is the player when the pass is aimed at him, otherwise FoeChest if
                // FoeOk holds, and otherwise none.
                Vector3? target = jet.atHim ? Him() : FoeOk ? FoeChest : default(Vector3?);
                if (!jet.fired && target.HasValue && !SwingCutscene.Playing)
                {
                    Vector3 to = target.Value - pos;
                    float range = to.magnitude;
                    // Each jet fires once, when the target is 220 to 720 m away and within 11
                    // degrees of its heading.
                    if (range > 220f && range < 720f && Vector3.Angle(jet.dir, to) < 11f)
                    {
                        jet.fired = true;
                        jet.fireLeft = 0.5f;
                        jet.fireNext = 0f;
                        jet.aim = target.Value;
                        SwingSfx.Scene("jet_cannon", pos, 1.3f, 140f, 22000f);
                    }
                }
                // The burst lasts half a second at 24 rounds a second, about twelve rounds. The
                // while loop fires several rounds in one frame when dt is long.
                if (jet.fireLeft > 0f)
                {
                    jet.fireLeft -= dt;
                    jet.fireNext -= dt;
                    SwingBullets bullets = SwingBullets.Instance;
                    // The aim follows the target while it is known; otherwise the last aim point
                    // is kept.
                    if (target.HasValue) jet.aim = target.Value;
                    while (jet.fireNext <= 0f && bullets)
                    {
                        jet.fireNext += 1f / 24f;
                        // The muzzle sits 0.45 rig lengths ahead of the jet's centre and 0.4 m up.
                        // Position and direction are scaled by U for the bullet system.
                        Vector3 muzzle = pos + jet.dir * (0.45f * jet.rig.length) + Vector3.up * 0.4f;
                        bullets.FireFrom(muzzle * U, (jet.aim - muzzle) * U, 6084f, 0.012f);
                    }
                }
                // The flyby plays once, when the player is within 150 m (22500 is 150 squared) and
                // no more than 40 m ahead of the jet along its heading.
                if (!jet.heard && (pos - me).sqrMagnitude < 22500f && Vector3.Dot(me - pos, jet.dir) < 40f)
                {
                    jet.heard = true;
                    SwingSfx.Scene("jet_engine", pos, 1.5f, 120f, 22000f);
                    float dist = (pos - me).magnitude;
                    // Close passes also rattle glass and shake the camera. The shake factor is 1.3
                    // minus dist/90, clamped to 0..1, so it is full at 27 m or closer and 0.4 at
                    // 45 m.
                    if (dist < 90f)
                    {
                        SwingSfx.Scene("glass_tinkle", me + Vector3.up * 2f, 0.9f, 20f, 22000f);
                        SwingRumble.Pulse(0.5f, 0.4f, 0.4f, 0f, 0f);
                        SwingPlayerCombatState combat = FindFirstObjectByType<SwingPlayerCombatState>();
                        if (combat) combat.AddShake(0.5f * Mathf.Clamp01(1.3f - dist / 90f));
                    }
                }
            }
        }

        void NextPass(Vector3 me)
        {
            float now = Time.time;
            Vector3? him = Him();
            // Passes aim at the player only when _hero is false, on a 40% roll, and when he is
            // within 400 m of FoeChest.
            bool atHim = !_hero && him.HasValue && Random.value < 0.4f && (him.Value - FoeChest).magnitude < 400f;
            Vector3 target = atHim ? him.Value : FoeChest;
            // By default the jet flies along the face either way, yawed up to 45 degrees, and
            // starts 45 to 75 m out from the face and 15 to 40 m up.
            Vector3 dir = Quaternion.Euler(0f, Random.Range(-45f, 45f), 0f) * (_faceSide * (Random.value < 0.5f ? 1f : -1f));
            Vector3 start = target + _faceN * Random.Range(45f, 75f) + Vector3.up * Random.Range(15f, 40f);
            // At sea any heading is used and the jet starts straight above the target. On a street
            // it follows the axis either way.
            if (_part == Part.Sea)
            {
                dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                start = target + Vector3.up * Random.Range(25f, 40f);
            }
            else if (_part == Part.Street && _streetSet != null)
            {
                dir = _streetSet.axis * (Random.value < 0.5f ? 1f : -1f);
                start = target + Vector3.up * Random.Range(28f, 45f);
            }
            // Setting y to 0.04 before normalising gives every pass a slight climb of about 2.3
            // degrees.
            dir.y = 0.04f;
            dir.Normalize();
            MakeJet(start, dir, JetSpeed, now + 7f, atHim, null);
            // The next pass is due 19 to 25 seconds later. StepJets still waits until no jet is
            // alive.
            _jetNext = now + 14f + Random.Range(5f, 11f);
        }

        bool DamFighting
        {
            get
            {
                // True only in the dam ending, outside the map film, with the rival present, no
                // cutscene playing, and the beat at Charge, Light or Aim.
                return _part == Part.DamEnd && !_mapFilm && damMan
                    && !SwingCutscene.Playing
                    && (lastBeat == LastBeat.Charge || lastBeat == LastBeat.Light || lastBeat == LastBeat.Aim);
            }
        }
        bool IThing.Lockable { get { return DamFighting; } }
        /// <summary>
        /// Lock-on goes to the man's chest between attacks and before the first move. During a move
        /// it follows the form's last position, raised 0.65 m.
        /// </summary>
        Vector3 IThing.LockPoint { get { return damCombo < 0f || damMove <= 0 ? damMan.Chest : comboPrev + Vector3.up * 0.65f; } }

        internal static bool ProtectFinalActor(SwingActor actor)
        {
            // Marks the rival as protected throughout the dam ending, whatever the beat.
            return _it && _it._part == Part.DamEnd && _it.damMan == actor;
        }

        internal static IThing DamFighter
        {
            // Exposes the scene as a lock-on target only while DamFighting holds.
            get { return _it && _it.DamFighting ? (IThing)_it : null; }
        }

        internal static bool CanHurtDamMan(SwingActor actor)
        {
            // The rival can be hurt only while fighting, and only between combos or while damMove
            // is 0, during the opening web swing.
            return ProtectFinalActor(actor) && _it.DamFighting && (_it.damCombo < 0f || _it.damMove == 0);
        }

        internal static void HurtDamMan(SwingActor actor, float force, bool playerHit)
        {
            SwingStoryApex scene = _it;
            // The jolt scales with force: 14 gives 0.35 and anything from 40 up gives 1.
            actor.Jolt(Mathf.Clamp(force / 40f, 0.35f, 1f));
            SwingSfx.PersonHit(actor, actor.Chest, false, false, false, false, false);

            // Only player hits during Charge, before the field is introduced, build guard damage,
            // at 10 to 40 per hit.
            if (playerHit && scene.lastBeat == LastBeat.Charge && !scene.fieldIntroduced)
                scene.guardDamage += Mathf.Clamp(force, 10f, 40f);

            // Each hit adds 10 to 50. Reaching 50 starts a 0.65 s stagger and resets the count,
            // but not within 0.75 s after the last stagger ended; during that wait the count keeps
            // growing.
            scene.humanStagger += Mathf.Clamp(force, 10f, 50f);
            if (scene.humanStagger < 50f || Time.time < scene.staggerUntil + 0.75f)
                return;

            scene.humanStagger = 0f;
            scene.staggerUntil = Time.time + 0.65f;
        }

        // --- Save receiver on the dam ----------------------------------------------------------
        internal static bool ReceiverPowered { get { return _it && _it.isActiveAndEnabled && _it._part == Part.DamEnd && _it.receiverPowered; } }
        /// <summary>
        /// True only while the receiver is powered and the beat is Return.
        /// </summary>
        internal static bool DishReturn { get { return ReceiverPowered && _it.lastBeat == LastBeat.Return; } }

        bool AimingAtDish(Ray ray, SwingLockOn targeting)
        {
            // Aiming counts when the lock-on target is the dish exit, or when the aim ray points
            // within 8 degrees of the exit mark.
            return DishReturn && ((targeting && ReferenceEquals(targeting.ThingTarget, _it.dishExit))
                || Vector3.Angle(ray.direction, SwingDam.DishExitMark - ray.origin) <= 8f);
        }

        void StepDishWeb()
        {
            SwingInput input = _motor.input;
            SwingWebSystem webs = _motor.webs;
            // While paused or in a menu, webHeld is not updated, so a button held through the menu
            // does not fire on return.
            if (!input || !webs || input.MenuOpen || input.SettingsOpen || Time.deltaTime <= 0f) return;
            bool held = input.RightWebHeld || BeamTriggerHeld();
            // Fires on the press edge only. webHeld is stored before the camera and line checks,
            // so a held button never repeats.
            bool fire = held && !webHeld;
            webHeld = held;
            if (!Camera.main || !fire || webs.OnDishLine) return;
            // Aims through the horizontal centre of the screen at the web system's aim height.
            Ray ray = Camera.main.ViewportPointToRay(new Vector3(0.5f, webs.aimViewportY, 0f));
            SwingLockOn targeting = _motor.GetComponent<SwingLockOn>();
            if (!AimingAtDish(ray, targeting)) return;
            // Ends any lock-on hover before the dish line is fired.
            targeting?.EndHover("web to dish");
            webs.FireDishLine();
        }

        /// <summary>
        /// Removing the dish exit from Things ends its use as a target.
        /// </summary>
        void EndDishPull() { Things.Remove(dishExit); }

        void StartDamEnding(bool checkpoint)
        {
            // A fresh start reuses the man from the sea. A checkpoint, or a failed take, builds a
            // new villain whose look depends on _hero.
            if (!checkpoint) damMan = TakeSeaMan();
            if (!damMan)
            {
                damMan = SwingActor.Create(Who, SwingFinalVillain.LookOf(_hero ? SwingFinalVillain.Who.SharkMan : SwingFinalVillain.Who.Colonel), DamLedge, 0f, null);
                // If no actor can be made, the method returns before any state is reset or the
                // part changes.
                if (!damMan) return;
            }
            damMan.Show(true); damMan.Reach(null, 0.4f); damMan.HandsUp(false, 0.45f);
            damMan.ghost = false; damMan.noPickUp = true; damMan.shotproof = true; damMan.keepHeight = true;
            // Only a checkpoint moves the player, to 3 m beside the ledge.
            if (checkpoint) SwingJobCut.Put(_motor, DamLedge + Vector3.right * 3f, DamLedge);
            // The arc is looked for first among the player's children, inactive ones included,
            // then anywhere in the scene.
            damArc = _motor.GetComponentInChildren<SwingElectricArc>(true);
            if (!damArc) damArc = FindFirstObjectByType<SwingElectricArc>();
            attackIndex = 0; damCombo = -1f; guardDamage = 0f; fieldIntroduced = false; trackedForm = null; humanStagger = 0f; staggerUntil = -1f; nextAttack = Time.time; sharkTaken = false;
            Last(LastBeat.Ascend); Go(Part.DamEnd);
            // nextAttack is set to now so no pause comes first. The first combo starts at once
            // unless the map film runs.
            if (!_mapFilm) StartDamCombo();
            SwingJobs.Stage("THE LAST STRIKE", DamLedge + Vector3.right * 3f, 90f, RetryDamEnding);
            SwingApexMegalodons.SeaHunt = false;
            ArmyOff();
        }

        // The player's throw towards the dam leaves his hand somewhere over the water, not at the
        // stone. Read the bottom directly: two metres into level Overworld sea, still air.
        static bool SharkLanding(Vector3 from, out Vector3 splash)
        {
            Vector3 forward = new Vector3(-0.26f, 0f, -0.97f).normalized;
            // Scans 18 distances from 18 to 86 m, each at -23, 0 and +23 degrees off a fixed
            // heading, and takes the nearest acceptable point.
            for (int d = 18; d <= 86; d += 4)
                for (int sway = -1; sway <= 1; sway++)
                {
                    Vector3 hand = from + Quaternion.Euler(0f, sway * 23f, 0f) * forward * d;
                    float ground = SwingOpenSea.SeaLevel + SwingOcean.HeightAt(hand.x, hand.z);
                    // Land is skipped, and so is any point where a ray from 2 m above the start
                    // height hits something before the sea floor.
                    if (SwingOcean.IsLand(hand.x * U, hand.z * U)) continue;
                    Vector3 over = new Vector3(hand.x, from.y + 2f, hand.z);
                    if (Physics.Raycast(over, Vector3.down, over.y - ground - 0.1f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    splash = new Vector3(hand.x, ground, hand.z);
                    return true;
                }
            splash = Vector3.zero;
            return false;
        }

        internal static void AimDamThrow(SwingActor actor, ref Vector3 velocity, ref Vector3 dir)
        {
            // Only the dam rival's throw during the Throw beat is redirected, and only when a
            // landing point is found.
            if (!_it || _it._part != Part.DamEnd || _it.damMan != actor || _it.lastBeat != LastBeat.Throw) return;
            Vector3 splash;
            if (!SharkLanding(actor.Body, out splash)) return;
            Vector3 d = splash - actor.Body;
            d.y = 0f;
            dir = d.normalized;
            // Horizontal speed is at least 2.8 times the distance, so a 30 m splash gives at least
            // 84, and vertical speed is fixed at 9.
            velocity = dir * Mathf.Max(velocity.magnitude, d.magnitude * 2.8f);
            velocity.y = 9f;
        }

        // The conductor elements are set round the hole.
        static Vector3 DamConductor(Vector3 hole, int index)
        {
            // Index 0 to 3 puts elements at 45, 135, 225 and 315 degrees, 13.6 m out from the
            // hole.
            Vector3 ringDir = Quaternion.Euler(0f, 45f + index * 90f, 0f) * Vector3.forward;
            return hole + ringDir * 13.6f + Vector3.up * 4.1102223f;
        }

        void StartDamCombo()
        {
            // damCombo at 0 starts the combo clock. Both the start point and the last position are
            // the man's feet.
            damCombo = 0f; damMove = 0; comboFrom = comboPrev = damMan.Feet;
            // On the Light beat the rival works from the player's position; otherwise from the
            // conductor chosen by attackIndex.
            perch = lastBeat == LastBeat.Light ? _motor.transform.position : DamConductor(SwingDam.LightTop, attackIndex);
        }
        Vector3 DamComboStep(Vector3 hole, float dt, Vector3 me)
        {
            // The combo runs by time: a web swing to 1.7 s, a flying form to 3.6 s, a dive that
            // lands at 4.95 s, and the end at 5.8 s. damMove records which phase's one-time setup
            // has run.
            damCombo += dt;
            float t = damCombo;
            // side points flat from the hole to the perch, and right is its perpendicular, used
            // for swerves and facing.
            Vector3 side = FlatDir(perch - hole), right = RightOf(side);
            Vector3 receiver = lastBeat == LastBeat.Light ? SwingDam.DishWebPoint : hole + Vector3.up * 11.4f;
            Vector3 near = perch + side * 3f + Vector3.up * 6f;
            Vector3 aloft = perch + Vector3.up * 12f;
            Vector3 pos;
            if (t < 1.7f)
            {
                // The web first, in the name of the element he rides: to the hook over the water for
                // a throw, to the power receiver on the capped ring for the flash. It is a player
                // power used against the dam, so it begins from the range the line really has.
                float k = Mathf.Clamp01(t / 1.7f);
                // Squaring k inside SmoothStep gives a slow start: at k 0.5 the horizontal
                // progress is about 0.16.
                pos = Vector3.Lerp(comboFrom, near, Mathf.SmoothStep(0f, 1f, k * k));
                // The height eases out and adds an arc that peaks 6 m up halfway through the
                // swing.
                pos.y = Mathf.Lerp(comboFrom.y, near.y, 1f - (1f - k) * (1f - k)) + Mathf.Sin(k * Mathf.PI) * 6f;
                // The line is made once and reused each frame until the next phase or EndDamForms
                // destroys it.
                if (!damWeb)
                {
                    damWeb = new GameObject("Rival swing to receiver").AddComponent<LineRenderer>();
                    damWeb.sharedMaterial = SwingSubwayTrain.LampMaterial; damWeb.startWidth = 0.055f; damWeb.endWidth = 0.03f;
                    damWeb.positionCount = 2;
                }
                damWeb.SetPosition(0, pos + Vector3.up * 1.45f);
                damWeb.SetPosition(1, receiver);
            }
            else if (t < 3.6f)
            {
                // Runs once, on the first frame past 1.7 s: the web goes, the man hides, and a
                // snake (attack 1) or an eagle appears.
                if (damMove < 1)
                {
                    if (damWeb) Destroy(damWeb.gameObject);
                    damMan.Show(false);
                    if (attackIndex == 1)
                        damSnake = SwingSnake.Make(_set, SwingSnake.Look.Python, 8f, near, YawOf(right), 9319);
                    else
                    {
                        damEagle = SwingRaptorRig.Make(_set, SwingRaptorRig.Kind.BaldEagle, 3.5f, "The rival on the wing");
                        damEagle.MakeGore("the rival eagle");
                    }
                    damMove = 1;
                    // Attack 0 sends raptors toward the perch. Attack 1 sends crocodiles to the
                    // splash point only if SharkLanding finds one. Attack 2 sends no wave here.
                    if (attackIndex == 0) SwingApexBeasts.DamWave(SwingApexBeasts.Kind.Raptors, near, perch);
                    Vector3 splash;
                    if (attackIndex == 1 && SharkLanding(DamLedge, out splash))
                        SwingApexBeasts.DamWave(SwingApexBeasts.Kind.Crocs, near, splash);
                    damAnimals = true;
                }
                float k = Mathf.Clamp01((t - 1.7f) / 1.9f);
                // Rises from near to aloft over 1.9 s, swerving up to 5 m to the right at the
                // midpoint.
                pos = Vector3.Lerp(near, aloft, k) + right * (Mathf.Sin(k * Mathf.PI) * 5f);
                float yaw = YawOf(pos - comboPrev);
                // Velocity comes from this frame's displacement, with a floor on dt so a zero step
                // cannot divide by zero.
                if (damSnake) damSnake.Drive(pos, (pos - comboPrev) / Mathf.Max(0.001f, dt), true);
                else
                {
                    SwingRaptorRig c = damEagle;
                    SwingRaptorRig.Pose pose = default;
                    pose.pos = pos; pose.yaw = yaw;
                    pose.headYaw = yaw;
                    // The roll peaks at 25 degrees mid-flight, while lift flaps on a faster sine.
                    pose.roll = 25f * Mathf.Sin(k * Mathf.PI);
                    pose.lift = 26f * Mathf.Sin(k * 12f); pose.bend = 10f; pose.tailSpread = 0.5f;
                    pose.headAt = new Vector3(0f, 0.035f, 0.1f);
                    pose.dt = dt;
                    c.Apply(in pose);
                }
            }
            else
            {
                if (damMove < 2)
                {
                    damEagle?.Destroy(); damEagle = null; if (damSnake) { damSnake.Gone(); damSnake = null; }
                    // For the flash he is in flight over his lightning bolt; a man AT the receiver is
                    // the player, flying past with his own flash to kill into. A thrower noses over
                    // the square water his throw actually carried him to, and how fast tells how far
                    // it threw him.
                    damMan.Show(false);
                    // runup predicts 0.32 s of the player's horizontal motion, capped at 3 m.
                    Vector3 runup = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(_motor.Velocity, Vector3.up) * 0.32f, 3f);
                    Vector3 reach = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(me + runup - hole, Vector3.up), 15f);
                    // On Light the dive goes straight at the player. Otherwise it lands within 15
                    // m of the hole, higher as reach grows: 15 m of reach gives 5 m of height.
                    diveTarget = lastBeat == LastBeat.Light ? me : hole + reach + Vector3.up * (reach.sqrMagnitude / 45f);
                    // Attack 2 makes a gorilla, attack 1 a crocodile and attack 0 a lion, each
                    // facing back toward the hole.
                    if (attackIndex == 2)
                        damApe = SwingPrimate.Make(_set, SwingPrimateBody.Kind.Gorilla, 0, 2.6f, 1f, 9323, "The rival in freefall", null, aloft, YawOf(-side));
                    else if (attackIndex == 1)
                    {
                        damCroc = new SwingReptileRig(SwingReptileRig.SpecOf(SwingReptileRig.Kind.Crocodile), _set, aloft, YawOf(-side), 9322);
                        damCroc.Resize(2.2f);
                        damCroc.driven = true;
                        damCroc.MakeBody("the rival crocodile", () => damCroc != null);
                    }
                    else damCat = SwingBigCat.Make(SwingBigCat.Kind.Lion, _set, aloft, YawOf(-side), 9321, 2f);
                    damMove = 2;
                }
                float k = Mathf.Clamp01((t - 3.6f) / 1.35f);
                // k² makes the dive speed up as it falls.
                pos = Vector3.Lerp(aloft, diveTarget, k * k);
                if (damCroc != null) pos += right * (Mathf.Sin(k * Mathf.PI) * 3f);
                // Dive speed for the wet silhouette: from the same arc the drop follows.
                Vector3 diveVel = (pos - comboPrev) / Mathf.Max(0.001f, dt);
                if (damApe != null)
                {
                    damApe.airborne = k < 1f; damApe.airVel = diveVel; damApe.Drive(pos, YawOf(-side)); damApe.Step(dt, false);
                }
                else if (damCroc != null)
                {
                    damCroc.driveAt = pos; damCroc.driveVel = diveVel; damCroc.gapeTo = k < 0.9f ? 0.9f : 0.1f; damCroc.Step(dt, true);
                }
                else damCat.Drive(pos, diveVel, k < 1f);
                // The impact runs once, when the dive arrives and damMove moves from 2 to 3.
                if (k >= 1f && damMove == 2)
                {
                    damMove = 3;
                    // The hit resolves first, while he is still one animal; he shows back up only once
                    // the strike has finished, so the two never read at once.
                    if (damCat) { damCat.Give(12f); damCat.Swipe(); }
                    if (damApe != null) damApe.Trick(1, 0.7f);
                    SwingSfx.Scene("land_heavy", diveTarget, 1f, 45f, 22000f);
                    // The player is hurt only within 3 m of the landing point.
                    if (Vector3.Distance(me, diveTarget) < 3f)
                        SwingPlayerDamage.Hurt(_motor.GetComponent<SwingPlayerCombatState>(), 1f, "the rival on the dish");
                    SwingApexBeasts.DamWave(attackIndex == 0 ? SwingApexBeasts.HisCats
                        : attackIndex == 1 ? SwingApexBeasts.Kind.Crocs : SwingApexBeasts.Kind.Apes,
                        diveTarget + Vector3.up * 2f, diveTarget - right * 5f);
                }
                // The combo ends about 0.85 s after impact. The next starts 0.55 s later with the
                // next of three attacks.
                if (t >= 5.8f)
                {
                    EndDamForms(); damMan.Show(true); damCombo = -1f;
                    nextAttack = Time.time + 0.55f; attackIndex = (attackIndex + 1) % 3;
                }
            }
            // comboPrev feeds the next frame's velocities and LockPoint.
            comboPrev = pos;
            return pos;
        }
        void EndDamForms()
        {
            // Clears whatever form exists in any phase; every reference is set to null even when
            // nothing was present.
            if (damWeb) Destroy(damWeb.gameObject); damWeb = null;
            damEagle?.Destroy(); damEagle = null;
            // The lion is told to Strike before its reference is dropped, instead of being
            // removed.
            if (damCat) damCat.Strike(); damCat = null;
            if (damSnake) damSnake.Gone(); damSnake = null;
            damCroc?.Destroy(); damCroc = null;
            damApe?.Free(); damApe = null;
        }

        // The dam ending reads in the same language as the rest of the story: if a place goes
        // palm-up to declare something, the man finishing it there does the same, so the finish is
        // legible AS his.
        void DrawDamHands()
        {
            if (!damMan || !_motor) return;
            // The player's rig is looked up once and kept.
            if (!_hisRig) _hisRig = _motor.GetComponentInChildren<SwingProceduralRig>();
            // This compares positions in the LastBeat enum: every beat from Return on gives the
            // gesture to the player instead of the rival.
            bool hisTurn = lastBeat >= LastBeat.Return;
            // The palm amount swings between 0.7 and 1.0, repeating about every 2.1 seconds.
            float amount = 0.85f + 0.15f * Mathf.Cos(Time.time * 3f);
            SwingFinalVillain.StoryPalm(damMan.Rig, (hisTurn ? 0f : 1f) * amount);
            SwingFinalVillain.StoryPalm(_hisRig, (hisTurn ? 1f : 0f) * amount);
        }

        static Vector3 DamHand(SwingProceduralRig rig, Vector3 fallback)
        {
            // Uses the right wrist bone when the rig has one, else the given point.
            return rig && rig.BoneWristR ? rig.BoneWristR.position : fallback;
        }

        static SwingCutscene.Shot DamDetail(float start, float length, Func<Vector3> subject, Vector3 offset, float lens, string name)
        {
            // subject is read once to place the camera at the offset. The second camera point is
            // 8% of the offset closer, while focus and look keep calling subject each frame.
            Vector3 p = subject();
            Vector3 pos = p + offset;
            SwingCutscene.Shot shot = Shot(start, length, pos, pos - offset * 0.08f, p, lens, name, 0.05f);
            shot.focusOn = subject; shot.lookOn = subject;
            return shot;
        }
    }
}
