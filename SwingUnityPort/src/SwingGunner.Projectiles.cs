/*
 * Advances every live round once per frame and settles what each one strikes.
 * StepProjectilesQuietly splits a frame into sub-steps and, for each piece of the path, tests
 * water, car glass, traffic, cop and van shells, aircraft lamps, pilots and shells, blackout and
 * glass targets, animals, downed bodies, world geometry and standing bodies, in that order,
 * stopping the round at the first thing that ends it. RoundStops handles a round dying on a
 * surface, and DartStep runs a shorter order for darts. The static QuietRound flag is set per
 * round before any hit is processed, because RoundStops reads it to hold back hard-glass effects.
 * WetStrike and BeamInto reuse cached probe Projectiles to run the same body tests on a single
 * segment.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingGunner : MonoBehaviour
    {
        void StepProjectilesQuietly(float dt)
        {
            // Rounds raycast against the motor's environment layers when there is a motor,
            // otherwise against Unity's default raycast layers.
            int mask = _motor != null ? (int)_motor.environmentMask : Physics.DefaultRaycastLayers;
            for (int i = 0; i < _projectiles.Count; i++)
            {
                Projectile p = _projectiles[i];
                // Dead rounds stay in the list with alive false and are skipped here.
                if (!p.alive) continue;


                // Set before any hit on this round is handled so RoundStops, which is static, sees
                // whether this round is quiet.
                QuietRound = p.quiet;
                p.life -= dt;
                bool dead = p.life <= 0f;


                float stepLen = p.vel.magnitude * dt;
                // One sub-step per 0.75 units travelled this frame, clamped to 1..8: at speed 300
                // and dt 0.02 the step is 6 units, giving 8 sub-steps of 0.0025 s; at speed 30 it
                // is 0.6 units and one sub-step.
                int subs = Mathf.Max(1, Mathf.Min(8, Mathf.CeilToInt(stepLen / 0.75f)));
                float h = dt / subs;
                Vector3 prev = p.pos;

                for (int s = 0; s < subs && !dead; s++)
                {
                    // prev always holds the start of the current sub-step, so every test below
                    // works on the segment prev to p.pos.
                    prev = p.pos;
                    if (!p.noDrop) p.vel.y -= (p.dart ? dartDrop : dropGravity) * h;
                    p.pos += p.vel * h;

                    if (p.dart)
                    {
                        // DartStep returns true when the dart stops; otherwise the dart moves on
                        // to the next sub-step and skips every bullet test below.
                        if (!DartStep(p, prev, mask)) continue;
                        dead = true;
                        break;
                    }

                    // Rounds without drop are checked with SwingSwim.RoundSpent; dropping rounds
                    // go through SwingWaterRounds.Takes, which writes p.pos through its out
                    // argument on every call and so can move the round.
                    if (p.noDrop ? SwingSwim.RoundSpent(p.origin, p.pos)
                        : SwingWaterRounds.Takes(prev, p.pos, p.vel, p.origin, p.weapon,
                                                 p.damage, p.force, p.up, p.holeScale, this, out p.pos)) { dead = true; break; }

                    if (SwingCarGlass.ShootAlong(prev, p.pos, RoundOf(p.weapon)))
                        SwingSfx.BulletImpact(p.pos, SwingSfx.Surface.Glass);

                    // The lookup works in U-scaled x/z with a search arc of HoldOnLineDegrees plus
                    // the scaled step length, and it is given the last car this round hit.
                    SwingTraffic.Car trafficCar =
                        SwingTraffic.CarNear(p.pos.x * U, p.pos.z * U, HoldOnLineDegrees + (p.pos - prev).magnitude * U, p.lastCar);
                    Vector3 bulletDir = p.vel.normalized;
                    if (trafficCar != null &&
                        SwingBulletMark.Instance.TryHitCar(trafficCar, prev - bulletDir * 0.2f, bulletDir, (p.pos - prev).magnitude + DemoMoveFor, out Vector3 carHit, out Vector3 carNormal))
                    {
                        // A car hit leaves dead false: the round keeps flying and can go on to hit
                        // what lies behind the car.
                        p.lastCar = trafficCar;
                        SwingSfx.BulletImpact(carHit, SwingSfx.Surface.Car);
                        // Damage is applied 0.05 units inside the hit point, and the mark is
                        // placed 1.2 units back along the shot so it covers the surface.
                        SwingCarDamage.Shot(trafficCar, carHit + bulletDir * 0.05f, bulletDir, p.holeScale, fromPlayer: true, capPoint: true);
                        SwingBulletMark.Instance.HitCar(trafficCar, carHit - bulletDir * 1.2f, bulletDir, CarGunShown, p.holeScale);
                    }

                    // Cop car shells are handled exactly like traffic cars, and they also update
                    // p.lastCar.
                    SwingTraffic.Car shell =
                        SwingCopCars.ShellNear(p.pos.x * U, p.pos.z * U, HoldOnLineDegrees + (p.pos - prev).magnitude * U, p.lastCar);
                    if (shell != null &&
                        SwingBulletMark.Instance.TryHitCar(shell, prev - bulletDir * 0.2f, bulletDir, (p.pos - prev).magnitude + DemoMoveFor, out Vector3 shellHit, out Vector3 shellNormal))
                    {
                        p.lastCar = shell;
                        SwingSfx.BulletImpact(shellHit, SwingSfx.Surface.Car);
                        SwingCarDamage.Shot(shell, shellHit + bulletDir * 0.05f, bulletDir, p.holeScale, fromPlayer: true, capPoint: true);
                        SwingBulletMark.Instance.HitCar(shell, shellHit - bulletDir * 1.2f, bulletDir, CarGunShown, p.holeScale);
                    }

                    // Van shells get the same treatment; a round can register on each of these
                    // three in the same sub-step.
                    SwingTraffic.Car vanCar =
                        SwingVanController.ShellNear(p.pos.x * U, p.pos.z * U, HoldOnLineDegrees + (p.pos - prev).magnitude * U, p.lastCar);
                    if (vanCar != null &&
                        SwingBulletMark.Instance.TryHitCar(vanCar, prev - bulletDir * 0.2f, bulletDir, (p.pos - prev).magnitude + DemoMoveFor, out Vector3 vanHit, out Vector3 vanNormal))
                    {
                        p.lastCar = vanCar;
                        SwingSfx.BulletImpact(vanHit, SwingSfx.Surface.Car);
                        SwingCarDamage.Shot(vanCar, vanHit + bulletDir * 0.05f, bulletDir, p.holeScale, fromPlayer: true, capPoint: true);
                        SwingBulletMark.Instance.HitCar(vanCar, vanHit - bulletDir * 1.2f, bulletDir, CarGunShown, p.holeScale);
                    }

                    SwingAircraft.ShootLampsAlong(prev, p.pos, p.ownJet, his: true);
                    // The pilot test runs before the plane shell so the shell ray can be cut off
                    // at the pilot.
                    bool hitPilot = SwingAircraft.PilotAlong(prev, p.pos, p.ownJet, his: true, out SwingAircraft.PilotHit seat);
                    SwingTraffic.Car ownPlane =
                        SwingAircraft.ShellNear(p.pos, (p.pos - prev).magnitude + 0.5f, p.lastCar, p.ownJet, his: true);
                    if (ownPlane != null &&
                        SwingBulletMark.Instance.TryHitCar(ownPlane, prev - bulletDir * 0.2f, bulletDir,
                            (hitPilot ? (seat.dist + 0.2f) : (p.pos - prev).magnitude + DemoMoveFor), out Vector3 planeHit, out Vector3 planeNormal))
                    {
                        p.lastCar = ownPlane;
                        SwingSfx.BulletImpact(planeHit, SwingSfx.Surface.Car);
                        SwingCarDamage.Shot(ownPlane, planeHit + bulletDir * 0.05f, bulletDir, p.holeScale, fromPlayer: true, capPoint: true);
                        SwingBulletMark.Instance.HitCar(ownPlane, planeHit - bulletDir * 1.2f, bulletDir, CarGunShown, p.holeScale);
                    }

                    // A pilot hit ends the round at the seat point after the shell in front of it
                    // has been marked.
                    if (hitPilot)
                    {
                        SwingAircraft.PilotShot(seat, prev, bulletDir, p.holeScale);
                        SwingSfx.BulletImpact(seat.at, SwingSfx.Surface.Body);
                        p.pos = seat.at;
                        dead = true;
                        break;
                    }

                    SwingBlackout.ShootAlong(prev, p.pos, p.holeScale);
                    SwingGlassShards.ShootTeeth(prev, p.pos);

                    // Solid also reports whether the hit was sky; hit.point limits the glass,
                    // animal and downed-body tests below so they never reach through the wall.
                    bool solid = Solid(prev, p.pos, mask, out RaycastHit hit, out bool sky);
                    if (SwingApartmentGlass.ShootOpenAlong(prev, solid ? hit.point : p.pos, RoundOf(p.weapon)))
                        p.vel *= 0.88f;
                    if (SwingAnimals.RoundAlong(prev, p.pos, solid ? hit.point : p.pos, solid ? hit.collider : null, p.vel.normalized,
                                                p.holeScale, his: true,
                                                out Vector3 animalAt, out bool animalKilled))
                    {
                        p.pos = animalAt;
                        Confirm(animalKilled, false, animalAt, p.vel.normalized);
                        dead = true;
                        break;
                    }

                    // Downed bodies are only tested while SwingBreakable.KeepsBreaking is true.
                    if (SwingBreakable.KeepsBreaking &&
                        TryHitDown(p, prev, solid ? hit.point : p.pos))
                    {
                        SwingSfx.BulletImpact(p.pos, SwingSfx.Surface.Body);
                        dead = true;
                        break;
                    }

                    if (solid)
                    {
                        Vector3 hitAlong = hit.point - prev;
                        // Before the wall takes the round, bodies are tested on the path up to one
                        // sample step short of the wall, so someone standing against it is hit
                        // instead: with the wall 1.0 units from prev and radius 0.1 the step is
                        // 0.2, and the segment ends at 0.8.
                        float sampleStep = Mathf.Max(0.2f, p.radius);
                        Vector3 lastSpot = hit.point - hitAlong.normalized * sampleStep;
                        if (hitAlong.sqrMagnitude > sampleStep * sampleStep &&
                            TryHitAlongSegment(p, prev, lastSpot))
                        {
                            // The round is only pulled back to lastSpot when it has already passed
                            // that point along the hit direction.
                            if (Vector3.Dot(p.pos - lastSpot, hitAlong) > 0f) p.pos = lastSpot;
                            SwingSfx.BulletImpact(p.pos, SwingSfx.Surface.Body);
                            dead = true;
                            break;
                        }

                        // A sky hit stops the round: no hole, no spark.
                        if (sky) { p.pos = hit.point; dead = true; break; }

                        p.pos = hit.point;
                        // Car glass right behind the hit stops the round without holes or sound
                        // from RoundStops.
                        if (SwingCarGlass.JustBehind(hit.collider, hit.point)) { dead = true; break; }
                        var apGlass = hit.collider ? hit.collider.GetComponent<SwingApartmentGlass>() : null;
                        if (apGlass != null)
                        {
                            apGlass.Shot(hit.point, p.vel.normalized, RoundOf(p.weapon));
                            // A window breaking through takes the pigeons perched at it with it.
                            SwingPigeons.Disturb(hit.point, 12f);
                            // The round flies on through its own hole.
                            p.pos = hit.point + p.vel.normalized * 0.02f;
                            p.vel *= 0.88f;
                            // The round's dead flag stays false, so it carries on into the next
                            // sub-step from just beyond the glass.
                            continue;
                        }
                        // Doors and lifts only get the hit point through their Shot delegates, and
                        // only when one is set; the round still stops on them below.
                        var aptDoor = hit.collider ? hit.collider.GetComponentInParent<SwingApartmentDoor>() : null;
                        if (aptDoor != null && aptDoor.Shot != null) aptDoor.Shot(hit.point);
                        var liftDoor = hit.collider ? hit.collider.GetComponentInParent<SwingApartmentLift>() : null;
                        // A lift door collider leads to its lift through its Lift field when no
                        // lift is found above the collider.
                        if (liftDoor == null && hit.collider)
                        {
                            var ld = hit.collider.GetComponentInParent<SwingApartmentLiftDoor>();
                            if (ld != null) liftDoor = ld.Lift;
                        }
                        if (liftDoor != null && liftDoor.Shot != null) liftDoor.Shot(hit.point);
                        RoundStops(hit, p.vel.normalized, p.holeScale, heard: true, his: true, weapon: p.weapon);
                        dead = true;
                        break;
                    }

                    // With nothing solid in the way, the full sub-step is still tested against
                    // bodies.
                    if (TryHitAlongSegment(p, prev, p.pos))
                    {
                        SwingSfx.BulletImpact(p.pos, SwingSfx.Surface.Body);
                        dead = true;
                        break;
                    }
                }

                if (p.trail)
                {
                    // A sniper round (sniperTrailFadeTime's own comment): draw the whole muzzle-to-current
                    // streak every frame, no shrinking follower — a sniper round covers its whole flight in
                    // well under a second, so the other guns' short following tail (computed below) would
                    // just draw a near-invisible speck that never gets to read as a shot.
                    if (p.isSniper)
                    {
                        p.trail.SetPosition(0, p.origin);
                        p.trail.SetPosition(1, p.pos);
                    }
                    else
                    {
                        // The tail length is the smaller of streak and the distance from the
                        // muzzle, so it never starts behind the muzzle: streak 4 after 2.5 units
                        // travelled draws 2.5. With streak 0 the tail starts at the last
                        // sub-step's start.
                        p.trail.SetPosition(0, p.streak > 0f ? p.pos - p.vel.normalized * Mathf.Min(p.streak, (p.pos - p.origin).magnitude) : prev);
                        p.trail.SetPosition(1, p.pos);
                    }
                    // The replay is told about the line only when it turns from hidden to shown.
                    if (p.showTrail && !p.trail.enabled) SwingReplay.NoteLine(p.trail);
                    p.trail.enabled = p.showTrail;
                    if (p.ownJet != null && p.showTrail && aimCamera != null)
                        p.trail.widthMultiplier = p.wide * Mathf.Clamp((p.pos - aimCamera.transform.position).magnitude / 70f, 1f, 8f);
                }
                // The slug model is only moved while the round lives; a round that died this frame
                // has it hidden below.
                if (p.slug != null && !dead) SwingGunFX.Fly(p.slug, p.pos, p.vel);
                // Darts fly nose-first: their arrow points along the flight.
                if (p.dart && p.dartT != null && !dead && p.vel.sqrMagnitude > 1e-6f)
                    p.dartT.SetPositionAndRotation(p.pos, Quaternion.LookRotation(p.vel));

                // Cleanup runs once, when the round turns dead; the object stays in _projectiles
                // with alive false.
                if (dead)
                {
                    p.alive = false;
                    if (p.trail) p.trail.enabled = false;
                    if (p.slug != null) { p.slug.gameObject.SetActive(false); SwingReplay.Touch(p.slug); }
                    if (p.dartT != null && p.dartT.gameObject.activeSelf) { SwingReplay.Touch(p.dartT); p.dartT.gameObject.SetActive(false); }
                    // Only the sniper's round gets its streak FADED rather than just switched off — every
                    // other gun's shorter tracer is allowed to just vanish (sniperTrailFadeTime's own comment).
                    if (p.isSniper) SpawnSniperTrailFade(p.origin, p.pos);
                }
            }
            // Fading sniper streaks advance once per frame after all rounds, including any spawned
            // above this frame.
            StepFadingTrails(dt);
        }

        /// <summary>
        /// Returns true when the dart stops this sub-step. It looks in this order: under water, the
        /// three kinds of car shell, animals, the world surface, then standing bodies. Unlike
        /// bullets it never carries on past a hit.
        /// </summary>
        bool DartStep(Projectile p, Vector3 prev, int mask)
        {
        // Falls back to the movement direction when velocity is near zero, so along still has a
        // direction to use.
        Vector3 along = p.vel.sqrMagnitude > 1e-8f ? p.vel.normalized : (p.pos - prev).normalized;
        if (SwingWaterRounds.Under(p.pos)) return true;

        float len = (p.pos - prev).magnitude;
        float arc = HoldOnLineDegrees + len * U;
        // The car lookups are given null instead of p.lastCar, and short-circuiting means only the
        // first car hit counts, in the order traffic, cop, van.
        if (DartOnCar(SwingTraffic.CarNear(p.pos.x * U, p.pos.z * U, arc, null), prev, along, len, out Vector3 cabSpot) ||
            DartOnCar(SwingCopCars.ShellNear(p.pos.x * U, p.pos.z * U, arc, null), prev, along, len, out cabSpot) ||
            DartOnCar(SwingVanController.ShellNear(p.pos.x * U, p.pos.z * U, arc, null), prev, along, len, out cabSpot))
        {
            p.pos = cabSpot;
            SwingSedation.Bounce(cabSpot, along);
            return true;
        }

        bool solid = Solid(prev, p.pos, mask, out RaycastHit hit, out bool sky);
        Vector3 limit = solid ? hit.point : p.pos;
        if (SwingAnimals.DartAlong(prev, p.pos, limit, solid ? hit.collider : null, along,
                                   out SwingGoreBody animal, out int limb, out Vector3 dartAt, out bool onTail))
        {
            p.pos = dartAt;
            if (animal != null) SwingSedation.DartAnimal(animal, dartAt, limb, along, onTail);
            // A dart on an animal confirms with no kill and no position or direction.
            Confirm(false, false, null, null);
            return true;
        }
        if (solid)
        {
            Vector3 hitAlong = hit.point - prev;
            float sampleStep = Mathf.Max(0.2f, p.radius);
            Vector3 lastSpot = hit.point - hitAlong.normalized * sampleStep;
            // As for bullets, a body just in front of the wall takes the dart first;
            // TryHitAlongSegment is left to place the dart.
            if (hitAlong.sqrMagnitude > sampleStep * sampleStep &&
                TryHitAlongSegment(p, prev, lastSpot))
                return true;
            p.pos = hit.point;
            // Sky, car glass right behind the hit and apartment glass make the dart bounce; any
            // other surface has it stick through DartWorld.
            if (sky || SwingCarGlass.JustBehind(hit.collider, hit.point) ||
                (hit.collider && hit.collider.GetComponent<SwingApartmentGlass>() != null))
                SwingSedation.Bounce(hit.point, along);
            else SwingSedation.DartWorld(hit, along);
            return true;
        }
        return TryHitAlongSegment(p, prev, p.pos);
        }

        /// <summary>
        /// Leaves at equal to prev and returns false when there is no car or no SwingBulletMark
        /// instance.
        /// </summary>
        static bool DartOnCar(SwingTraffic.Car car, Vector3 prev, Vector3 along, float len, out Vector3 at)
        {
            at = prev;
            if (car == null || SwingBulletMark.Instance == null) return false;
            return SwingBulletMark.Instance.TryHitCar(car, prev - along * 0.2f, along,
                len + DemoMoveFor, out at, out _);
        }

        /// <summary>
        /// Applies everything that follows a round dying on a world surface. Hard glass returns
        /// early with no hole, prop push or street-prop hit. Other surfaces either break as a
        /// window or get a spark, a hole, breakable hits and range strikes. The his flag marks the
        /// player's own rounds and heard controls sound.
        /// </summary>
        internal static void RoundStops(RaycastHit hit, Vector3 dir, float holeScale, bool heard,
                                        bool his = false, Weapon weapon = Weapon.Rifle)
        {
            if (his && SwingAircraft.Piloting)
                SwingAircraft.RoundLanded(hit.point, hit.normal);
            SwingPieces.Kick(hit.point, dir);
            if (SwingHardGlass.Is(hit.collider))
            {
                // Quiet rounds, such as beam probes, skip the hard-glass break and its sound but
                // still disturb pigeons.
                if (!QuietRound)
                {
                    SwingHardGlass.Shot(hit, dir, RoundOf(weapon));
                    if (heard) SwingSfx.BulletImpact(hit.point, SwingSfx.Surface.Glass);
                }
                SwingPigeons.Disturb(hit.point, 12f);
                return;
            }
            bool broke = SwingWindowBreak.TryBreak(hit, dir);
            // LastWasOpen is read right after TryBreak, so it describes this break.
            bool opened = broke && SwingWindowBreak.LastWasOpen;

            if (!broke)
            {
                var surf = SwingSurfaces.Of(hit);
                if (SwingBulletMark.Sparks(surf))
                    SwingBulletMark.Instance.SpawnSpark(hit.point, hit.normal);
                SwingBulletMark.Instance.SpawnHole(hit, surf, holeScale);
                // These flags are only set while HitCollider runs, so breakables see who fired;
                // both go back to false straight after.
                SwingCabCrew.HisRound = his;
                SwingCabCrew.Crossfire = !his;
                bool outcomeRigHit = SwingBreakable.HitCollider(hit.collider, hit.point, dir, holeScale);
                SwingCabCrew.HisRound = false;
                SwingCabCrew.Crossfire = false;
                // Foliage only bursts leaves when no outcome rig took the hit.
                if (!outcomeRigHit && surf == SwingSfx.Surface.Foliage) SwingBreakable.LeafBurst(hit, dir, holeScale);
                if (his) SwingRangeTarget.TryStrike(hit.collider, hit.point, weapon);
            }

            if (heard)
            {
                // An opened window sounds as drywall at half volume, a broken one as glass; any
                // other surface sound is picked from the hit.
                if (opened)
                    SwingSfx.BulletImpact(hit.point, SwingSfx.Surface.Drywall, 0.5f);
                else if (broke) SwingSfx.BulletImpact(hit.point, SwingSfx.Surface.Glass, 1f);
                else SwingSfx.BulletImpact(hit, 1f);
            }
            // A round dying on a wall or floor still startles the birds off whatever is on it.
            SwingPigeons.Disturb(hit.point, 12f);

            var rb = hit.rigidbody;
            // Only moving props and floaters are pushed. The impulse grows with the square root of
            // mass: mass 4 gives 1.6 × 2 = 3.2 times SwingPropForce.Bullet.
            if (rb != null && !rb.isKinematic &&
                (hit.collider.GetComponent<SwingProp>() != null || hit.collider.GetComponent<SwingFloater>() != null))
            {
                rb.WakeUp();
                rb.AddForceAtPosition(dir * (1.6f * SwingPropForce.Bullet * Mathf.Sqrt(rb.mass)), hit.point, ForceMode.Impulse);
            }

            var placed = hit.collider.GetComponentInParent<SwingStreetProp>();
            if (placed != null)
            {
                placed.Shot(hit.point, dir, holeScale);
                // The knock mass is capped at 60 and taken as 10 without a body: a 100-mass body
                // uses √60 ≈ 7.75, so 2.2 × 7.75 ≈ 17 times the bullet force.
                placed.Knock(dir * (2.2f * SwingPropForce.Bullet *
                                     Mathf.Sqrt(Mathf.Min(placed.body ? placed.body.mass : 10f, 60f))),
                             hit.point, false);
            }
        }

        /// <summary>
        /// Leaves a standalone copy of the sniper streak that StepFadingTrails fades and destroys.
        /// Both the GameObject and the material are created here, are not saved with the scene and
        /// are owned by the fade entry.
        /// </summary>
        void SpawnSniperTrailFade(Vector3 from, Vector3 to)
        {
            // Tries the URP unlit shader first, then the built-in unlit colour and sprite shaders.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            GameObject go = new GameObject("SniperTrailFade") { hideFlags = HideFlags.DontSave };
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true; lr.positionCount = 2; lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
            lr.SetPosition(0, from); lr.SetPosition(1, to);
            lr.widthMultiplier = sniperTracerWidth;
            Material mat = new Material(shader) { hideFlags = HideFlags.DontSave, color = sniperTracerColor };
            lr.sharedMaterial = mat;
            SwingReplay.NoteLine(lr);
            _fadingTrails.Add(new FadingTrail { lr = lr, mat = mat, t = 0f, dur = sniperTrailFadeTime });
        }

        void StepFadingTrails(float dt)
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _fadingTrails.Count - 1; i >= 0; i--)
            {
                FadingTrail f = _fadingTrails[i];
                f.t += dt;
                if (f.t >= f.dur)
                {
                    // Both the line object and its own material are destroyed when the fade ends.
                    if (f.lr) Destroy(f.lr.gameObject);
                    if (f.mat) Destroy(f.mat);
                    _fadingTrails.RemoveAt(i);
                    continue;
                }
                // Alpha falls with the square of the time left: halfway through it is 0.25 of
                // sniperTracerColor's alpha.
                float u = 1f - f.t / f.dur;
                Color c = sniperTracerColor; c.a *= u * u;
                f.mat.color = c;
            }
        }

        /// <summary>
        /// Runs only the standing-body test on one segment, using a cached probe round that is
        /// reset on each call. The radius is half of hitRadius, and a hit plays a body impact at
        /// half volume and returns true.
        /// </summary>
        internal bool WetStrike(Vector3 from, Vector3 to, Vector3 vel, Weapon w,
                                float damage, float force, float up, float holeScale)
        {
            if (_wetProbe == null) _wetProbe = new Projectile();
            var p = _wetProbe;
            p.pos = to; p.vel = vel; p.origin = from;
            p.damage = damage; p.force = force; p.up = up; p.radius = hitRadius * 0.5f;
            p.holeScale = holeScale; p.weapon = w; p.isSniper = false;
            p.lastCar = null; p.ownJet = null; p.streak = 0;
            p.dart = false; p.quiet = false;
            if (!TryHitAlongSegment(p, from, to)) return false;
            SwingSfx.BulletImpact(to, SwingSfx.Surface.Body, 0.5f);
            return true;
        }

        /// <summary>
        /// Tests the segment for bodies that are already down, in this order: limp dummies, the
        /// director's opponents, bystanders, then the rival. The first hit moves p.pos to the hit
        /// spot and returns true.
        /// </summary>
        bool TryHitDown(Projectile p, Vector3 fromWorld, Vector3 toWorld)
        {
            if (SwingFleshDummy.LimpAlong(fromWorld, toWorld, p.holeScale, out Vector3 limpAt))
            {
                p.pos = limpAt;
                return true;
            }
            Vector3 runDir = p.vel.normalized;
            // The director and rival are found once and cached in fields.
            if (_director == null) _director = FindFirstObjectByType<SwingOpponentDirector>();
            var roster = _director != null ? _director.Opponents : null;
            if (roster != null)
            for (int ri = 0; ri < roster.Count; ri++)
            {
                var op = roster[ri];
                // Skips opponents that are off, removed corpses, van passengers and those in the
                // "stand" state.
                if (op == null || SwingOpponentDirector.Off(op) || op.corpseRemoved ||
                    op.vanPassenger || op.state == "stand") continue;
                var cm = _director.MeshOf(op);
                if (cm == null) continue;
                if (cm.Limp != null && !SwingFleshDummy.Kept(cm))
                    SwingFleshDummy.Keeps(cm, op, SwingOpponent.JMap, () => _director.KeepCorpse(op));
                if (cm.LimpHeld || !SwingFleshDummy.Near(op, SwingOpponent.JMap, fromWorld, toWorld)) continue;
                // Horizontal hit direction, falling back to (0, 1) for a near-vertical shot:
                // runDir (0, -1, 0) gives rdNx 0 and rdNz 1.
                float rdLen = Mathf.Sqrt(runDir.x * runDir.x + runDir.z * runDir.z);
                float rdNx = rdLen > 0.0001f ? runDir.x / rdLen : 0f;
                float rdNz = rdLen > 0.0001f ? runDir.z / rdLen : 1f;
                if (!SwingFleshDummy.RoundIntoDown(cm, new Color(0.22f, 0.22f, 0.24f),
                    op, SwingOpponent.JMap, fromWorld, toWorld, p.holeScale,
                    () => { if (!op.Dead) SwingOpponentDamage.Hit(op, rdNx, rdNz, p.force, p.up, null, 9999f); },
                    () => { if (!op.Dead) SwingOpponentDamage.Hit(op, rdNx, rdNz, p.force, p.up, null, 100); },
                    () => _director.KeepCorpse(op), false,
                    out Vector3 rdSpot)) continue;
                // A dead opponent hit again is only woken so its corpse settles once more.
                if (op.Dead) { op.corpseSleeping = false; op.settleT = 0f; }
                else
                {
                    int downLimb = -1;
                    float dBest = float.MaxValue;
                    Vector3 rdChest = rdSpot * U;
                    // Picks the nearest of joints 0..15 to the U-scaled hit spot as the struck
                    // limb.
                    for (int li = 0; li < 16; li++)
                    {
                        float d2 = (op.N[li].pos - rdChest).sqrMagnitude;
                        if (d2 < dBest) { dBest = d2; downLimb = li; }
                    }
                    SwingOpponentDamage.Hit(op, rdNx, rdNz, p.force, p.up, null, p.damage, false, downLimb, true);
                    // A kill is confirmed with a flag that is true when the nearest joint is index
                    // 3.
                    if (op.Dead) Confirm(true, downLimb == 3, rdSpot, runDir);
                }
                p.pos = rdSpot;
                return true;
            }
            var civ = SwingBystanders.DownAlong(fromWorld, toWorld, p.holeScale, false, out Vector3 careful);
            if (civ != null)
            {
                if (!civ.isDead)
                {
                    // The bystander is pushed away from the gunner in the horizontal plane, or
                    // along the shot when the gunner stands right at the chest.
                    Vector3 bd = civ.chest - base.transform.position * U; bd.y = 0;
                    bd = bd.sqrMagnitude > 1e-4f ? bd.normalized : runDir;
                    SwingBystanders.Hit(civ, bd.x, bd.z, p.force, p.up, true);
                    SwingBystanders.ByHim(civ, civ.isDead, 1f, "innocent killed",
                                          civ.pos / U);
                    Confirm(civ.isDead, false, careful, runDir);
                }
                // A bystander who is already dead still stops the round, but without damage or a
                // confirm.
                p.pos = careful;
                return true;
            }
            if (_rival == null) _rival = FindFirstObjectByType<SwingRival>();
            if (_rival != null && _rival.RoundWhileDown(fromWorld, toWorld, p.holeScale, p.force, p.damage, false, out careful))
            { p.pos = careful; return true; }
            return false;
        }

        /// <summary>
        /// Runs a straight beam through the body tests without drawing anything. It uses a cached
        /// probe with no drop, quiet set and this player's jet as owner. It tests only animals and
        /// bodies on each short piece, with no world raycast, and returns true on the first hit.
        /// </summary>
        internal bool BeamInto(Vector3 from, Vector3 to, float damage, float force, float up, float holeScale)
        {
            var pr = _beamProbe ?? (_beamProbe = new Projectile());
            var rayVec = to - from;
            float rayLen = rayVec.magnitude;
            // Beams shorter than 0.02 units never hit.
            if (rayLen < 0.02f) return false;
            var rayDir = rayVec / rayLen;
            // The 900-unit velocity only gives the hit code a direction along the ray.
            pr.alive = true; pr.pos = from; pr.origin = from; pr.vel = rayDir * 900f; pr.life = 1f;
            pr.damage = damage; pr.force = force; pr.up = up; pr.radius = hitRadius;
            pr.holeScale = holeScale; pr.isSniper = false; pr.weapon = Weapon.Rifle; pr.lastCar = null;
            pr.ownJet = SwingAircraft.Flown;
            pr.dart = false; pr.noDrop = true; pr.quiet = true; pr.streak = 0;
            // The previous QuietRound value is restored in the finally block, even when the loop
            // returns early.
            bool quiet0 = QuietRound; QuietRound = true;
            try
            {
                // One sample every 0.12 units, clamped to 1..24: a 1-unit beam uses 9 pieces, a
                // 5-unit beam is capped at 24.
                int subsB = Mathf.Clamp(Mathf.CeilToInt(rayLen / 0.12f), 1, 24);
                Vector3 prevB = from;
                for (int s = 1; s <= subsB; s++)
                {
                    Vector3 pos = from + rayVec * (s / (float)subsB);
                    if (SwingAnimals.RoundAlong(prevB, pos, pos, null, rayDir, holeScale,
                                                his: true,
                                                out Vector3 beamAt, out bool beamKilled))
                    { Confirm(beamKilled, false, beamAt, rayDir); return true; }
                    // TryHitAlongSegment reads the probe's position, so it is moved to the end of
                    // each piece first.
                    pr.pos = pos;
                    if (TryHitAlongSegment(pr, prevB, pos)) return true;
                    prevB = pos;
                }
                return false;
            }
            finally { QuietRound = quiet0; pr.alive = false; }
        }
    }
}
