/*
 * Builds a pumping hall from batched box and cylinder pieces, sizes a discharge pipe out to deep
 * sea, and stages a crocodile encounter inside it. Awake merges the pieces into one mesh per
 * surface, adds box colliders and creates the entry gate. BuildApproach lengthens the pipe and
 * registers the hall in a static field, which the static water, current and pipe queries read in
 * hall-local coordinates. Each Glimpse call moves the crocodile through approach, eye reveal and
 * retreat, then hands over to Hunt's attack cycle. Wound drains its life until it withdraws out
 * through the pipe.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The pumping-station hall where the sewer crocodile is fought: 144 m long,
    /// 84 m wide and 36 m high, with a discharge pipe running out to the sea.
    /// </summary>
    public sealed class SwingCrocHall : MonoBehaviour
    {
        /// <summary>
        /// The one hall set by BuildApproach; every static query returns false, zero or null while
        /// it is unset, and OnDisable clears it only when it still points at this instance.
        /// </summary>
        private static SwingCrocHall activeWater;
        public const float Length = 144f;
        public const float Width = 84f;
        public const float Height = 36f;
        /// <summary>
        /// Combined meshes made in Awake; this component releases them in OnDestroy.
        /// </summary>
        private readonly List<Mesh> ownedMeshes = new();
        private static readonly SwingAsk LockAsk = SwingAsk.Press(SwingBtn.LSClick, "SHIFT", "LOCK ONTO THE CROC");
        private SwingReptileRig lookout;
        private Material eyeshine;
        /// <summary>
        /// seenFor stays 0 until the eyes are seen, then counts up, and the retreat begins once it
        /// passes 1.1. approachTime runs up to 3 s, nextWound is a Time.time cooldown, and
        /// lockHintLeft holds seconds of lock-on prompt.
        /// </summary>
        private float seenFor, revealAge, nextWound, approachTime, lockHintLeft;
        private bool eyesGone, withdrawing;
        /// <summary>
        /// Both stay zero until BuildApproach sets them, so the pipe queries are only meaningful
        /// after that call.
        /// </summary>
        private float pipeLength, rise;
        private Bounds pipeBounds;
        private SwingDam.CrocGate entryGate;
        internal bool Leaving => withdrawing;
        internal Vector3 CrocAt => lookout.driveAt;
        /// <summary>
        /// The withdrawal target's z is capped at PipeEnd + 24, so this threshold sits just short
        /// of where the crocodile stops and is reached.
        /// </summary>
        internal bool AtSea => withdrawing && lookout != null && transform.InverseTransformPoint(CrocAt).z >= PipeEnd + 23.9f;
        internal void ShedCroc(float scale)
        {
            // Scale is floored at .05, so a caller can shrink the rig but never collapse it to
            // zero.
            if (lookout != null) lookout.Resize(Mathf.Max(.05f, scale));
        }
        internal void FinishCroc() => EndLookout();
        internal static SwingGoreBody FightingCroc
        {
            get
            {
                var body = activeWater ? activeWater.lookout?.body : null;
                // Returns null unless a hall is active and its body is alive, not Gone and There.
                return body == null || body.Dead || body.Gone || !body.There ? null : body;
            }
        }
        internal void Glimpse(Vector3 localPlayer, float dt, string score)
        {
            // After the reveal only Hunt runs, and nothing runs once FinishCroc has removed the
            // rig.
            if (eyesGone) { if (lookout != null) Hunt(localPlayer, dt); return; }
            var hide = transform.TransformPoint(new Vector3(3, 4, -49)); // behind the portal masonry
            var offstage = transform.TransformPoint(new Vector3(30, 5, -43)); // in masonry, before the portal
            if (lookout == null)
            {
                var spec = SwingReptileRig.SpecOf(SwingReptileRig.Kind.Crocodile);
                // The rig starts inside the masonry, facing opposite to the hall's yaw.
                lookout = new SwingReptileRig(spec, transform, offstage, transform.eulerAngles.y + 180, 7483);
                lookout.Resize(Mathf.Clamp(SwingApexGiant.CrocScale, 2f, 7f));
                // Every ground query answers with the hall origin's height, whatever point is
                // asked.
                lookout.groundAt = (_) => transform.position.y;
                lookout.floating = true; lookout.driven = true; lookout.driveAt = offstage; lookout.waterY = offstage.y + 1f;
                foreach (var path in new[] { "Head/Eye L", "Head/Eye R" })
                {
                    var eye = lookout.root.Find(path);
                    if (eye && eye.TryGetComponent<Renderer>(out var r))
                    {
                        // Both eyes share one material copy made once, so fading it dims the pair
                        // together.
                        if (!eyeshine) { eyeshine = new Material(r.sharedMaterial); eyeshine.SetFloat("_EyeShine", 2.3f); }
                        r.sharedMaterial = eyeshine;
                    }
                }
            }
            // SwimTo to its own position gives zero velocity, so it holds still. Because
            // approachTime is checked for zero, a player stepping back past z -68 cannot halt an
            // approach already started.
            if (!GateReleased || (approachTime == 0 && localPlayer.z < -68f)) { SwimTo(lookout.driveAt, dt); return; }
            if (approachTime < 3f)
            {
                approachTime += dt;
                // Smoothstep eases the 3 s move; at 1.5 s u is 0.5, the halfway point from
                // offstage to hide.
                var u = Mathf.SmoothStep(0, 1, approachTime / 3f);
                SwimTo(Vector3.Lerp(offstage, hide, u), dt);
                return;
            }
            revealAge += dt;
            if (seenFor == 0)
            {
                var cam = Camera.main;
                if (cam)
                {
                    var view = cam.WorldToViewportPoint(lookout.HeadAt);
                    // The head counts as seen only in front of the camera and inside an inset
                    // margin of the view. Setting .001 starts the timer and keeps the sting from
                    // playing again.
                    if (view.z > 0 && view.x > .06f && view.x < .94f && view.y > .04f && view.y < .96f) { seenFor = .001f; SwingStoryApex.UnderSting(score, "EYES"); }
                }
                // Fallback after 2 s of reveal or when the player passes z -47. Jumping to 1.1
                // skips the hold and starts the retreat at once.
                if (revealAge > 2f || localPlayer.z > -47f) seenFor = 1.1f;
            }
            if (seenFor > 0) seenFor += dt;
            // u2 goes from 0 at seenFor 1.1 to 1 at 2.6; seenFor 1.85 gives 0.5.
            var u2 = Mathf.Clamp01((seenFor - 1.1f) / 1.5f);
            var rest = hide + transform.TransformVector(new Vector3(15f * u2, -1.4f * u2, 8f * u2));
            // Eyeshine is gone by the time a third of the retreat is done: u2 = 1/3 gives 1 - 3u2
            // = 0.
            if (u2 > 0 && eyeshine) eyeshine.SetFloat("_EyeShine", 2.3f * Mathf.Clamp01(1f - 3f * u2));
            SwimTo(rest, dt);
            // From here each call goes to Hunt. The player's combat state and lock-on are looked
            // up once, and the body starts at 100 life.
            if (u2 >= 1)
            {
                eyesGone = true;
                lastPlayer = localPlayer;
                swimmer = FindFirstObjectByType<SwingPlayerMotor>()?.GetComponent<SwingPlayerCombatState>();
                lockHintLeft = 5f;
                swimmerLock = swimmer ? swimmer.GetComponent<SwingLockOn>() : null;
                var body = lookout.MakeBody("the sewer crocodile", () => eyesGone && !withdrawing);
                // Sized to the body plan so ReadNodes can fill it on each rush without allocating.
                joints = new Vector3[body.plan.Count];
                body.woundScale = Mathf.Clamp(SwingApexGiant.CrocScale, 2f, 7f);
                body.life = body.lifeMax = 100f;
                // Only hits flagged his that arrive after the cooldown count; part 4 deals 9 and
                // any other part 6.
                body.RoundBy = (point, dir, force, his, part, _) =>
                {
                    if (!his || Time.time < nextWound) return;
                    body.MarkRound(point - dir, point + dir, dir, force);
                    Wound(body, part == 4 ? 9 : 6);
                };
                // Damage is force/90 clamped to 5–14, so force 900 deals 10. It returns true
                // whether or not damage applied.
                body.StruckBy = (_, __, force, ___, ____, _____, ______, his) =>
                {
                    if (his && Time.time >= nextWound) Wound(body, Mathf.Clamp(force / 90f, 5f, 14f));
                    return true;
                };
                // The port hall assigns its fight-music intent and previews the underwater cue.
                SwingStoryApex.UnderCue(score, "CROCFIGHT", 1.2f);
            }
        }
        /// <summary>
        /// Velocity comes from displacement over dt: 5 units in .1 s gives speed 50, which drives
        /// tuck and scull to their top values. Horizontal speed is floored at 1 in the pitch atan2,
        /// so a nearly vertical move stays inside ±35 degrees.
        /// </summary>
        private void SwimTo(Vector3 next, float dt)
        {
            var vel = (next - lookout.driveAt) / Mathf.Max(.001f, dt);
            float speed = vel.magnitude, horizontal = new Vector2(vel.x, vel.z).magnitude;
            lookout.tuckTo     = .7f + .3f * Mathf.Clamp01(speed / 10f);
            lookout.scullTo    = Mathf.Lerp(.2f, 1f, Mathf.Clamp01(speed / 18f));
            lookout.pitchTo    = Mathf.Clamp(Mathf.Atan2(vel.y, Mathf.Max(1f, horizontal)) * Mathf.Rad2Deg, -35f, 35f);
            lookout.driveVel   = vel; lookout.driveAt = next; lookout.waterY = next.y + 1f;
            lookout.Step(dt, true);
        }
        /// <summary>
        /// Both hit paths share the .42 s cooldown, and the flinch side flips with each pass. At
        /// zero life the crocodile closes its jaws and withdraws.
        /// </summary>
        private void Wound(SwingGoreBody body, float damage)
        {
            nextWound = Time.time + .42f;
            body.life = Mathf.Max(0, body.life - damage);
            lookout.Flinch(passes % 2 == 0 ? 1 : -1);
            if (body.life > 0) return;
            withdrawing = true; lookout.gapeTo = 0;
            SwingSfx.Animal("croc_hurt", lookout.HeadAt, 1f, 20f);
        }
        /// <summary>
        /// The cycle runs Stalk to Windup once within 2 of the predicted point, Windup to Rush
        /// after .65 s, Rush to Recover after .85 s, and Recover to Stalk after 1.15 s, which
        /// counts one pass.
        /// </summary>
        private enum Attack { Stalk, Windup, Rush, Recover }
        private Attack attack;
        private float attackTime;
        private int passes;
        private bool struck;
        private Vector3 rushEnd;
        private Vector3[] joints;
        private SwingPlayerCombatState swimmer;
        private SwingLockOn swimmerLock;
        private Vector3 lastPlayer;
        /// <summary>
        /// player is in hall-local space, as is everything predicted here; points reach the world
        /// only through TransformPoint.
        /// </summary>
        private void Hunt(Vector3 player, float dt)
        {
            // Withdrawal starts when the player nears the far portal or the body is dead or limp.
            // Nothing here ever clears it.
            if (player.z >= 58f || lookout.body.Dead || lookout.body.Limp) withdrawing = true;
            if (withdrawing)
            {
                var localNow = transform.InverseTransformPoint(CrocAt);
                // Once past the hall's far portal it follows the discharge pipe out to sea.
                bool trapped = localNow.z >= 68f;
                var basisLocal = trapped
                    ? new Vector3(0f, PipeFloor(localNow.z + 4f) + 4f, Mathf.Min(PipeEnd + 24f, localNow.z + 4f))
                    : new Vector3(0f, 4f, 68.5f);
                if (!trapped)
                {
                    // Shrink it to normal size as it nears the pipe mouth.
                    lookout.Resize(Mathf.Lerp(Mathf.Clamp(SwingApexGiant.CrocScale, 2f, 7f), 1f, Mathf.InverseLerp(45f, 68f, localNow.z)));
                }
                var basis = transform.TransformPoint(basisLocal);
                // It speeds to 40 while the player is no more than 7 m behind it in z, otherwise
                // 17.
                float speed = player.z > localNow.z - 7f ? 40f : 17f;
                SwimTo(Vector3.MoveTowards(CrocAt, basis, speed * dt), dt);
                return;
            }
            var localHead = transform.InverseTransformPoint(lookout.driveAt);
            // Even passes are bites from one side; odd passes are rolls with a tail swipe from the
            // other.
            float side = passes % 2 == 0 ? 1 : -1; bool rolling = passes % 2 == 1; attackTime += dt;
            // Player velocity comes from the frame-to-frame move and is capped at 48.
            var velocity = Vector3.ClampMagnitude((player - lastPlayer) / Mathf.Max(dt, .001f), 48f);
            lastPlayer = player;
            var planar = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // Under 0.5 speed the heading falls back to local forward, so the offsets below stay
            // defined.
            planar = planar.sqrMagnitude > .25f ? planar.normalized : Vector3.forward;
            var cut = Vector3.Cross(Vector3.up, planar) * side;
            // The stalk point leads the player by .18 s, then sits 3 m behind, 3.5 m to the pass
            // side and 1 m up.
            var predicted = player + velocity * .18f - planar * 3f + cut * 3.5f + Vector3.up;
            float rushSpeed = Mathf.Clamp(velocity.magnitude + 16f, 20f, 60f);
            // The prompt shows for up to 5 s of unscaled time during play and stops once lock-on
            // targets this body.
            if (swimmerLock && lockHintLeft > 0 && SwingHud.Play)
            {
                if (ReferenceEquals(swimmerLock.AnimalTarget, lookout.body)) lockHintLeft = 0;
                else
                {
                    lockHintLeft -= Time.unscaledDeltaTime;
                    if (SwingHud.Tips) SwingHud.Prompt(LockAsk, SwingHud.Pri.Vehicle);
                }
            }
            if (attack == Attack.Stalk && Vector3.Distance(localHead, HallPoint(predicted)) < 2) // arrived alongside
            {
                attack = Attack.Windup; attackTime = 0; lookout.gapeTo = .9f; SwingSfx.Animal("croc_growl", lookout.HeadAt, 1f, 17f);
            }
            if (attack == Attack.Windup)
            {
                // During windup the target is the head's own position, so it holds station while
                // turning to face the player.
                predicted = localHead;
                var aim = transform.TransformDirection(player - localHead);
                lookout.faceTo = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                if (attackTime > .65f)
                {
                    // The rush aims 4 m past the player along the head-to-player line, and rolls
                    // shift 2 m sideways.
                    rushEnd = player + velocity * .18f + Vector3.up + (player - localHead).normalized * 4f;
                    if (rolling) rushEnd += Vector3.right * side * 2f;
                    attack = Attack.Rush; attackTime = 0; struck = false;
                }
            }
            if (attack == Attack.Rush) { predicted = rushEnd; rushSpeed = Mathf.Max(30f, rushSpeed); }
            if (attack == Attack.Recover) { predicted = rushEnd; rushSpeed = 12f; }
            // Dividing by at least .18 aims to close the gap over about .18 s instead of a single
            // frame, capped at rushSpeed. Steering accelerates at 85 in a rush and 45 otherwise.
            var target = Vector3.ClampMagnitude((transform.TransformPoint(HallPoint(predicted)) - lookout.driveAt) / Mathf.Max(.18f, dt), rushSpeed);
            var newVel = Vector3.MoveTowards(lookout.driveVel, target, (attack == Attack.Rush ? 85f : 45f) * dt);
            // The next position is clamped back into the hall interior.
            var next = transform.TransformPoint(HallPoint(transform.InverseTransformPoint(lookout.driveAt + newVel * dt)));
            SwimTo(next, dt);
            if (attack == Attack.Rush)
            {
                // On a roll pass the tail swipe triggers once, after .36 s of the rush.
                if (rolling && attackTime >= .36f && !struck && !lookout.Swiping) { lookout.TailSwipe(side); SwingSfx.Animal("croc_roll", next, 1f, 14f); }
                var target2 = transform.TransformPoint(player + Vector3.up);
                // On a bite pass the jaws snap shut near the player or after .46 s at the latest.
                if (!rolling && lookout.gapeTo > 0)
                    if (Vector3.Distance(lookout.Snout, target2) < 3.8f || attackTime > .46f) { lookout.gapeTo = 0; SwingSfx.Animal("croc_snap", lookout.Snout, 1.2f, 16f); }
                // Nearest point to the player on a segment: the joint 21–23 span for rolls, head
                // to snout for bites. Clamping t keeps it between the ends.
                lookout.body.ReadNodes(joints);
                var jawMin = rolling ? joints[21] : lookout.HeadAt;
                var axis = (rolling ? joints[23] : lookout.Snout) - jawMin; float t = Vector3.Dot(target2 - jawMin, axis) / Mathf.Max(.001f, axis.sqrMagnitude);
                var d = jawMin + axis * Mathf.Clamp01(t);
                // One hit per rush. Rolls hurt only while swiping, and a player whose control is
                // locked is never hit.
                if (!struck && (!rolling || lookout.Swiping) && Vector3.Distance(d, target2) < 2.6f && swimmer && !swimmer.ControlLocked)
                {
                    struck = true;
                    SwingPlayerDamage.Hurt(swimmer, 1f, "the sewer crocodile");
                    swimmer.AddShake(.55f);
                }
                if (attackTime > .85f) { attack = Attack.Recover; attackTime = 0; lookout.gapeTo = 0; }
            }
            else if (attack == Attack.Recover && attackTime > 1.15f) { passes++; attack = Attack.Stalk; attackTime = 0; }
        }
        /// <summary>
        /// Clamps a local point into the interior: x ±38, y 2–32, z -66 to 67.
        /// </summary>
        private static Vector3 HallPoint(Vector3 p) => new(
            Mathf.Clamp(p.x, -38f, 38f),
            Mathf.Clamp(p.y, 2f, 32f),
            Mathf.Clamp(p.z, -66f, 67f));

        private void EndLookout()
        {
            // The null checks make repeat calls harmless.
            if (lookout != null) { lookout.Destroy(); lookout = null; }
            if (eyeshine) { Destroy(eyeshine); eyeshine = null; }
        }

        /// <summary>
        /// False until Awake has made the gate and it reports open.
        /// </summary>
        internal bool GateReleased => entryGate != null && entryGate.Open;

        // Live-water lookup for swimmers: the discharge pipe beyond the hall,
        // then the hall and its approaches.
        public static bool WaterFace(Vector3 world, out float y)
        {
            // Points beyond z 108 go to the pipe test first.
            y = 0; if (activeWater == null) return false;
            var p = activeWater.transform.InverseTransformPoint(world);
            var hall = activeWater;
            if (p.z > 108f && hall.pipeLength > 0)
            {
                float floor = hall.PipeFloor(p.z);
                if (p.z > hall.PipeEnd + .6f || Mathf.Abs(p.x) > 4.45f || p.y < floor - 1.6f || p.y > floor + 8.8f) return false;
                float sea = SwingOpenSea.SeaLevel + SwingOcean.HeightAt(world.x, world.z);
                // The surface slopes from the hall's level, 44 above its origin, down to the live
                // sea height along the pipe; at the pipe's midpoint it sits halfway.
                y = Mathf.Lerp(hall.transform.position.y + 44f, sea, Mathf.Clamp01((p.z - 108f) / hall.pipeLength));
                return true;
            }
            // Ceiling height depends on the region: 67 on the south approach, 9 past the far
            // portal, 37 in the hall.
            if (!InPlan(p) || p.y < -1.5f || p.y > (p.z < -72f ? 67 : p.z > 72.5f ? 9 : 37)) return false;
            y = hall.transform.position.y + 44f; return true;
        }
        internal static bool DiveShaft(Vector3 world, out float surface)
        {
            surface = 0; if (!activeWater) return false;
            var p = activeWater.transform.InverseTransformPoint(world);
            // A 14 m-wide vertical column south of the hall that shares the hall's water level.
            if (Mathf.Abs(p.x) > 7f || p.z < -174.5f || p.z > -137.75f || p.y < -1f || p.y > 65f) return false;
            surface = activeWater.transform.position.y + 44f; return true;
        }
        /// <summary>
        /// Footprint from z -175 to 108.5; half-width 7.2 south of -72, 4.4 past 72.5, and 42.5 in
        /// the hall.
        /// </summary>
        private static bool InPlan(Vector3 p) => p.z is >= -175 and <= 108.5f && Mathf.Abs(p.x) <= (p.z < -72 ? 7.2f : p.z > 72.5f ? 4.4f : 42.5f);
        internal static Vector3 DischargeCurrent(Vector3 world)
        {
            var hall = activeWater;
            if (!hall || !hall.GateReleased) return Vector3.zero;
            var p = hall.transform.InverseTransformPoint(world);
            if (p.z < 70f || !hall.InSet(world)) return Vector3.zero;
            // Speed ramps 0 to 26 between z 70 and 92, so z 81 gives 13. Past z 104 the flow tilts
            // up by the pipe's slope of rise over length.
            float rise = p.z > 104f ? hall.rise / hall.pipeLength : 0f, speed = Mathf.Lerp(0f, 26f, Mathf.InverseLerp(70f, 92f, p.z));
            return hall.transform.TransformDirection(new Vector3(0, rise, 1).normalized) * speed;
        }

        // Local z where the bore reaches clear sea, once BuildApproach has fixed it.
        internal float PipeEnd => 108 + pipeLength;
        /// <summary>
        /// Linear floor: 0 at z 108 and rise at PipeEnd; with pipeLength 72, z 144 gives rise/2.
        /// </summary>
        internal float PipeFloor(float z) => rise * Mathf.Clamp01((z - 108) / pipeLength);
        internal Vector3 Lip => transform.TransformPoint(new Vector3(0, rise + 3.5f, PipeEnd));
        internal bool InSet(Vector3 world)
        {
            var p = transform.InverseTransformPoint(world);
            if (InPlan(p) && p.y >= -2f && p.y < (p.z < -72f ? 67 : 55)) return true;
            // Otherwise the point must sit in the pipe bore, within 5.5 of a centreline 4 m above
            // the floor.
            return p.z > 108f && p.z <= PipeEnd && Mathf.Abs(p.x) < 4.5f && Mathf.Abs(p.y - PipeFloor(p.z) - 4) < 5.5f;
        }
        internal static bool PipeThroughBed(float x, float y, float z)
        {
            // The world-space bounds check rejects most points before the local bore test, which
            // is slightly looser than InSet's.
            var hall = activeWater; if (!hall || !hall.pipeBounds.Contains(new Vector3(x, y, z))) return false;
            var p = hall.transform.InverseTransformPoint(new Vector3(x, y, z));
            return Mathf.Abs(p.x) <= 4.5f && p.z >= 107 && p.z <= hall.PipeEnd + .25f && Mathf.Abs(p.y - hall.PipeFloor(p.z) - 4) <= 5.6f;
        }
        /// <summary>
        /// Only the registered hall unregisters itself and rebuilds pipe tiles over its bounds.
        /// </summary>
        private void OnDisable() { EndLookout(); if (activeWater != this) return; activeWater = null; SwingOpenSea.RebuildPipeTiles(pipeBounds); }
        internal void BuildApproach()
        {
            // The pipe grows in 12 m steps until its end lies over sea bed more than 12 m below
            // sea level, or it reaches 1600.
            pipeLength = 72; // the narrow original tube beyond the main frame
            do
            {
                var edge = transform.TransformPoint(new Vector3(0, 0, PipeEnd));
                if (!SwingOcean.IsLand(edge.x * 6.76f, edge.z * 6.76f) &&
                    SwingOpenSea.BedY(edge.x, edge.z) < SwingOpenSea.SeaLevel - 12) break;
                pipeLength += 12;
            } while (pipeLength < 1600);
            // rise puts the pipe's end floor 11 m below sea level.
            rise = SwingOpenSea.SeaLevel - 11f - transform.position.y;
            // Bounds run from z 107 to 6 m above the lip, then are padded.
            pipeBounds = new Bounds(transform.TransformPoint(new Vector3(0, 0, 107)), Vector3.one);
            pipeBounds.Encapsulate(Lip + Vector3.up * 6f);
            pipeBounds.Expand(new Vector3(11, 5, 3));
            SwingDam.BuildSewerApproach(transform);
            SwingDam.BuildDischarge(transform, pipeLength, rise);
            // Registration comes after the discharge is built and before tiles rebuild, so the
            // rebuild can query this hall.
            activeWater = this;
            SwingOpenSea.RebuildPipeTiles(pipeBounds);
        }

        // A five-bay concrete portal hall: piers every 24 m carry the roof
        // girders, and a pressure main runs along each side wall.
        private void Awake()
        {
            // Surfaces must exist before their materials are read; pieces are batched by surface.
            SwingStationSurfaces.EnsureBuilt();
            var batches = new Dictionary<SwingStationSurfaces.Surface, List<CombineInstance>>();
            var rail = SwingStationSurfaces.Rail; // all brushed-metal architectural elements
            var grime = SwingStationSurfaces.Grime;
            var soffit = SwingStationSurfaces.Ceil;
            Cld("Invert", SwingStationSurfaces.Floor, 0, -.5f, 0, Width, 1, Length, true); // machinery floor
            Cld("Soffit", soffit, 0, 36.5f, 0, Width, 1, Length, true);
            foreach (int side in new[] { -1, 1 })
            {
                Cld("Lining", grime, side * 42.5f, 18, 0, 1, Height, Length, true); // the thirty-six metre tube
                Cld("Inspection walk", SwingStationSurfaces.Tread, side * 40, 2, 0, 4, 1, Length, true);
                Cld("Glazed datum band", SwingStationSurfaces.Tile, side * 41.94f, 8, 0, .12f, 1.35f, Length);
                // Abutments frame each portal opening from the soffit to the floor.
                foreach (float z in new[] { -72f, 72f })
                    Cld("Portal abutment", grime, side * 29f, 18, z, 26f, Height, 1f, true);
                // Piers at z -60, -36, -12, 12, 36 and 60 on each side.
                for (int z = -60; z <= 60; z += 24)
                {
                    Cld("Pier", grime, side * 26, 17, z, 3, 34, 4, true);
                    Cld("Pier shoe", SwingStationSurfaces.Tread, side * 26, 1.2f, z, 5, 2.4f, 6, true);
                    // A bearing plate at the top of every pier.
                    Cld("Bearing plate", rail, side * 26, 33.6f, z, 5, .5f, 5);
                    Cld("Lower flange", rail, side * 26, 34.4f, z, 8, .35f, 2.6f);
                }
                var across = Quaternion.Euler(90, 0, 0);
                Clc("Pressure main", SwingPrimitives.Cylinder, rail, new Vector3(side * 39f, 12f, 0f), new Vector3(2.8f, 72f, 2.8f), across, false);
                // Flanges every eight metres along the main.
                for (int z = -68; z <= 68; z += 8)
                {
                    Clc("Pipe flange", SwingPrimitives.Cylinder, rail, new Vector3(side * 39, 12, z), new Vector3(3.25f, .15f, 3.25f), across, false);
                    // A pipe saddle between flanges: the main reads as a pipe on its supports.
                    Cld("Pipe saddle", soffit, side * 40.5f, 10.6f, z, 3, .45f, .65f);
                }
            }
            // Portal lintels and the roof girders.
            foreach (var z in new[] { -72f, 72f })
                Cld("Deep portal lintel", soffit, 0, 29, z, 32, 14, 1, true);
            for (int z = -60; z <= 60; z += 24)
            {
                Cld("Girder web", rail, 0, 34.8f, z, Width, 1.7f, .5f); Cld("Girder flange", rail, 0, 34, z, Width, .25f, 1.6f);
            }
            // One combined mesh and child renderer per surface; the per-piece copies are released
            // once merged.
            foreach (var by in batches)
            {
                var mesh = new Mesh { name = "Pumping hall / " + by.Key.mat.name };
                mesh.CombineMeshes(by.Value.ToArray());
                ownedMeshes.Add(mesh);
                foreach (var instance in by.Value) Release(instance.mesh);
                var child = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
                child.transform.SetParent(transform, false); child.GetComponent<MeshFilter>().sharedMesh = mesh; child.GetComponent<MeshRenderer>().sharedMaterial = by.Key.mat;
            }
            entryGate = new SwingDam.CrocGate(transform);

            // Copies the source, writes planar UVs from the scaled but unrotated vertices, picking
            // the plane by the normal's dominant axis, and adds an unrotated-size box collider
            // when solid.
            void Clc(string label, Mesh source, SwingStationSurfaces.Surface surface, Vector3 at, Vector3 size, Quaternion rotation, bool solid)
            {
                if (!batches.TryGetValue(surface, out var list)) batches.Add(surface, list = new List<CombineInstance>());
                // Instantiate keeps the shared primitive mesh unmodified.
                var copy = Instantiate(source); var vs = copy.vertices; var ns = copy.normals; var uv = new Vector2[vs.Length];
                float repeat = 6.76f / surface.ts;
                for (int i = 0; i < vs.Length; i++)
                {
                    var p = Vector3.Scale(vs[i], size); var n = ns[i];
                    uv[i] = (Mathf.Abs(n.y) > .7f ? new Vector2(p.x, p.z) : Mathf.Abs(n.x) > .7f ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y)) * repeat;
                }
                copy.uv = uv;
                list.Add(new CombineInstance { mesh = copy, transform = Matrix4x4.TRS(at, rotation, size) });
                if (!solid) return;
                var col = new GameObject(label); col.transform.SetParent(transform, false); col.transform.SetLocalPositionAndRotation(at, rotation); col.AddComponent<BoxCollider>().size = size;
            }

            // solid == false: visual only, no collider.
            void Cld(string name, SwingStationSurfaces.Surface surf, float x, float y, float z, float w, float h, float d, bool solid = false)
            {
                Clc(name, SwingPrimitives.Cube, surf, new Vector3(x, y, z), new Vector3(w, h, d), Quaternion.identity, solid);
            }
        }
        private void Update() { entryGate?.Step(); }
        /// <summary>
        /// Destroy in play mode, DestroyImmediate in the editor.
        /// </summary>
        private static void Release(Mesh m) { if (Application.isPlaying) Destroy(m); else DestroyImmediate(m); }
        private void OnDestroy() { entryGate?.Dispose(); foreach (var m in ownedMeshes) if (m) Release(m); }
    }
}
