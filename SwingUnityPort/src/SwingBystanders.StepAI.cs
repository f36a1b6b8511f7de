using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Pedestrians on the city's streets. They walk their routes, react to
    /// nearby trouble by fleeing, ducking or watching, can be pulled and flung
    /// by the player, fall as ragdolls that stand up or stay down, and hold
    /// posts. Far and idle bodies are posed less often.
    /// </summary>
    public sealed partial class SwingBystanders : MonoBehaviour
    {
        /// <summary>Move <paramref name="c"/> toward its walking or panic pace.</summary>
        void StepAI(Civ c, float dt)
        {
            // The hit cooldown counts down on every step, including ragdoll, carried and marked
            // bodies, and never goes below zero.
            c.hitCd = Mathf.Max(0f, c.hitCd - dt);
            c.routeAge += dt;
            // Crouch eases back to standing at 3 units per second unless the duck branch below
            // pushes it up faster, at 9 per second.
            c.crouch = Mathf.MoveTowards(c.crouch, 0f, dt * 3f);
            if (c.state == "ragdoll")
            {
                // Every ragdoll state clears squad firing and hit memory.
                ClearReactions(c);
            }
            // A carried body is moved by the carry code, so nothing below may touch its position
            // or state.
            if (c.carried) return;
            if (c.state == "ragdoll")
            {
                var rag = c.rag;
                if (rag != null)
                {
                    // A limp-held body is not simulated; anything else advances
                    // its ragdoll.
                    float ragDt = UnityEngine.Time.deltaTime;
                    bool holdLimp = c.mesh != null && c.mesh.LimpHeld;
                    if (holdLimp)
                    {
                        // A limp-held body that someone still holds drops out of being a combat
                        // target.
                        if (SwingCombatWeb.HeldCountFor(c) > 0)
                            SwingCombatWeb.ClearTarget(c);
                    }
                    else rag.Advance(ragDt);
                    // A recovered living body stands back up once nobody holds it
                    // and it is not waiting to land from a throw.
                    if (rag.Brain.Recovered && !c.isDead
                        && SwingCombatWeb.HeldCountFor(c) == 0
                        && !SwingCarry.AwaitingThrowLanding(c))
                    {
                        // The flag is cleared before standing up so that a single recovery can't
                        // trigger a second stand-up on a later step.
                        rag.Brain.Recovered = false;
                        PopStanding(c);
                        return;
                    }
                    c.downT = Mathf.Max(0f, c.downT - ragDt);
                    c.chest = rag.N[1].pos;
                    Vector3 worldPos = rag.N[0].pos;
                    // Horizontal position follows the pelvis node, and height is snapped to the
                    // street so that the presented body never sinks below it.
                    c.pos = new Vector3(worldPos.x, SwingCityBoxes.StreetSurfaceHeightAt(worldPos.x, worldPos.z), worldPos.z);
                    // Retirement waits until the body has come to rest on the
                    // ground (or is held limp) and nobody holds it.
                    if (c.downT <= 0f && ((rag.Grounded || holdLimp))
                        && SwingCombatWeb.HeldCountFor(c) == 0)
                    {
                        if (c.isDead)
                        {
                            // An unmarked corpse retires once it is unseen.
                            if (!c.mark && CorpseUnseen(c)) { RetireCorpse(c); return; }
                        }
                        else if (!SwingCarry.AwaitingThrowLanding(c))
                        {
                            PopStanding(c);
                        }
                    }
                    // A ragdoll with a simulated body always ends its step here, whether or not it
                    // retired.
                    return;
                }
                // With no ragdoll object, the fall is only a timer, so the body stands or retires
                // when downT reaches zero.
                c.downT = Mathf.Max(0f, c.downT - dt);
                if (c.downT <= 0f)
                {
                    if (c.isDead)
                    {
                        if (!c.mark && CorpseUnseen(c)) { RetireCorpse(c); return; }
                    }
                    else PopStanding(c);
                }
                return;
            }
            if (c.mark)
            {
                // A marked body is frozen at its post pose instead of drifting off.
                c.pos = c.postPos; c.facing = c.postFacing; c.moveSpeed = 0f;
                c.panicT = 0f; c.routePanic = false; c.hasFlee = false;
                c.idleT = 0f; c.lookT = 0f; c.shoveVX = 0f; c.shoveVZ = 0f;
                ClearReactions(c);
                // Keep the walk cycle ticking while it holds its place.
                c.walkPhase = Mathf.Repeat(c.walkPhase + dt * DuckChance, 1f);
                return;
            }
            // Held: the body is pulled toward the player's grip.
            int heldStubborn = SwingCombatWeb.HeldCountFor(c);
            // Being held outranks every reaction below, including contact, car dodging and alerts.
            if (heldStubborn > 0 && _playerT)
            {
                // U scales Unity world units into this class's internal units, and the rest of the
                // class uses the same scale.
                Vector3 grab = _playerT.position * U;
                // A grabbed civilian stays afraid.
                c.wasHeld = true;
                c.routePanic = true;
                c.panicT = Mathf.Max(c.panicT, 4.0f);
                c.pullAge += dt;
                float toX = grab.x - c.pos.x, toZ = grab.z - c.pos.z;
                float toD0 = Mathf.Sqrt(toX * toX + toZ * toZ);
                // When the body sits on the grip, the length is forced to 1 so that the division
                // below never divides by zero.
                if (toD0 < 1e-4f) toD0 = 1f;
                toX /= toD0; toZ /= toD0;
                // The first pull direction is kept and blended toward the grip.
                if (c.pullDirX == 0f && c.pullDirZ == 0f) { c.pullDirX = toX; c.pullDirZ = toZ; }
                // For the first 0.78 s, only 10% of the current bearing mixes into the kept
                // direction each step, and after that 30% does, so early pulls hold their line.
                float blend = c.pullAge < 0.78f ? 0.1f : 0.3f;
                float dirX = c.pullDirX * (1f - blend) + toX * blend;
                float dirZ = c.pullDirZ * (1f - blend) + toZ * blend;
                float dirL = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
                if (dirL < 1e-4f) dirL = 1f;
                dirX /= dirL; dirZ /= dirL;
                c.pullDirX = dirX; c.pullDirZ = dirZ;
                // Acceleration ramps from 48 up to 92, reaching the cap after one second of
                // pulling. For example, at pullAge 0.5 it is 48 + 22 = 70.
                float pullAccel = 48f + Mathf.Min(44f, c.pullAge * 44f);
                c.pullVX += dirX * pullAccel * dt;
                c.pullVZ += dirZ * pullAccel * dt;
                // The decay halves velocity each second whatever the frame rate. For example,
                // 0.5^0.016 ≈ 0.989 per 60 Hz frame.
                float pullDecay = Mathf.Pow(0.5f, dt);
                c.pullVX *= pullDecay; c.pullVZ *= pullDecay;
                float pullSpeed = Mathf.Sqrt(c.pullVX * c.pullVX + c.pullVZ * c.pullVZ);
                // Speed is capped at 34, or at 42 when more than one hold is on the body.
                float pullCap = 34f + (heldStubborn > 1 ? 8f : 0f);
                if (pullSpeed > pullCap)
                {
                    c.pullVX *= pullCap / pullSpeed;
                    c.pullVZ *= pullCap / pullSpeed;
                }
                float hx0 = c.pos.x + c.pullVX * dt;
                float hz0 = c.pos.z + c.pullVZ * dt;
                // The pull glides them to the grip, it never steps the body through a
                // wall.
                if (!SwingOpponentAI.AnchorBlocked(hx0, c.pos.z, c.pos.y)) c.pos.x = hx0;
                else c.pullVX *= -0.18f;
                if (!SwingOpponentAI.AnchorBlocked(c.pos.x, hz0, c.pos.y)) c.pos.z = hz0;
                else c.pullVZ *= -0.18f;
                c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
                // Face the grip.
                c.facing = Mathf.Atan2(toX, toZ);
                c.moveSpeed = 0f;
                // Between 3.4 and 8.2 units from the grip, a punch window of at least 0.3 s opens.
                // It decays once the hold ends.
                if (toD0 < 8.2f && toD0 > 3.4f) c.pullPunchWindow = Mathf.Max(c.pullPunchWindow, 0.30f);
                return;
            }
            if (c.wasHeld)
            {
                // Released momentum: a fast enough release flings the body.
                c.wasHeld = false;
                float hurl = Mathf.Sqrt(c.pullVX * c.pullVX + c.pullVZ * c.pullVZ);
                // Only a standing body that is released faster than 6 gets flung. For example,
                // hurl 30 gives a downT of 0.9 + 0.9 = 1.8 s, and the extra part is capped at 1.4
                // s.
                if (hurl > 6f && c.state == "stand")
                {
                    // Adopt the carried pose, then release with velocity.
                    var carryRag = EnsureRagdoll(c, true);
                    c.state = "ragdoll";
                    c.downT = 0.9f + Mathf.Min(1.4f, hurl * 0.03f);
                    c.moveSpeed = 0f; c.panicT = Mathf.Max(c.panicT, 4.5f);
                    if (carryRag != null)
                        carryRag.Launch(new Vector3(c.pullVX, 0f, c.pullVZ), c.pullVX / hurl, c.pullVZ / hurl, hurl,
                            new float?(SwingRagConfig.Up * 0.5f));
                }
            }
            // Pull state is reset every free step, so the next grab starts fresh. The leftover
            // pull velocity brakes to 8% per second.
            c.pullAge = 0f; c.pullDirX = 0f; c.pullDirZ = 0f;
            float detBrake = Mathf.Pow(0.08f, dt);
            c.pullVX *= detBrake; c.pullVZ *= detBrake;
            c.pullPunchWindow = Mathf.Max(0f, c.pullPunchWindow - dt);
            c.lookT = Mathf.Max(0f, c.lookT - dt);
            // Contact reactions take over the step.
            if (Contact(c, dt)) return;
            // A car coming at them makes them hop clear of its path.
            if (c.dodgeCarT > 0f || CarComing(c)) { StepCarDodge(c, dt); return; }
            // A civilian with a gun may stop to aim and shoot.
            if (AimStep(c, dt)) return;
            // A gun that came out while they were walking pauses them to watch
            // before they decide whether to flee.
            if (GunStep(c, dt)) return;
            // A nearby alert draws unposted bystanders into panic.
            if (_alertT > 0f && !c.posted)
            {
                float adx = c.pos.x - _alertX, adz = c.pos.z - _alertZ;
                // The alert reach grows with its level. For example, level 1 reaches 200 units and
                // level 0 reaches 145.
                float reach = 145f + _alertLevel * 55f;
                if (adx * adx + adz * adz < reach * reach)
                {
                    // Panic lasts at least 2.4 to 4.8 s, and the Max keeps any longer panic that
                    // is already running.
                    c.panicT = Mathf.Max(c.panicT, 2.4f + UnityEngine.Random.value * 2.4f);
                    if (!c.routePanic)
                    {
                        FleePoint(c);
                        // First to run may fling themselves down for cover,
                        // to a point that shelters them from the shot.
                        if (_gunT > 0f && _duckBudget > 0 && UnityEngine.Random.value < DuckChance)
                        {
                            // Each duck uses up one unit of a shared budget, which caps how many
                            // bystanders drop for cover.
                            _duckBudget--;
                            TryDuck(c);
                        }
                        if (UnityEngine.Random.value < 0.5f)
                            SwingSfx.Scream(c.chest.sqrMagnitude > 0f ? c.chest / U
                                : c.pos / U + UnityEngine.Vector3.up * 1.3f, c.woman);
                    }
                    c.routePanic = true;
                    c.fledAlert = true;
                    // Remember where the trouble was, to watch it later.
                    c.watchT = 0f;
                    c.watchAt = new Vector3(_alertX, c.pos.y, _alertZ);
                }
            }
            // panicT can dip slightly below zero here. The calm branch fires on the next step.
            if (c.panicT > 0f) c.panicT -= dt;
            else
            {
                c.routePanic = false;
                c.hasFlee = false;
                c.duckT = 0f;
                c.fearHim = false;
                if (c.fledAlert)
                {
                    c.fledAlert = false;
                    // Once calm, they turn to watch the scene they fled.
                    BeginWatch(c);
                }
            }
            if (c.routePanic)
            {
                c.retargetT -= dt;
                if (c.retargetT <= 0f || !c.hasFlee) FleePoint(c);
            }
            // The 0.02 margin keeps the last sliver of a panic timer from counting as running.
            bool running = c.panicT > 0.02f;
            if (running) c.fameMode = 0; // a bystander fleeing never keeps faming
            else if (FameStep(c, dt)) return; // filming/watching the hero - its own behavior
            // An ongoing activity may take the step.
            if (c.doing != null && c.doing.Step(c, dt, running)) return;

            if (running && c.duckT > 0f)
            {
                // Staying low until the shot passes or they're sheltered.
                c.duckT -= dt;
                float adx2 = _alertX - c.duckPos.x;
                float adz2 = _alertZ - c.duckPos.z;
                // A duck ends when the alert is within 40 of the cover point, when a staggered
                // test shows the point gives no shelter, or when its timer runs out. The frame
                // test runs one frame in 20, offset by id so the checks spread out.
                if (adx2 * adx2 + adz2 * adz2 < 40f * 40f
                    || ((UnityEngine.Time.frameCount + c.id) % 20) == 0
                       && SwingTactics.Shielded(c.duckPos, new Vector3(_alertX, c.duckPos.y, _alertZ)) == 0
                    || c.duckT <= 0f)
                {
                    c.duckT = 0f;
                    FleePoint(c);
                    // fall through: run to the new flee point
                }
                else
                {
                    float odx = c.duckPos.x - c.pos.x, odz = c.duckPos.z - c.pos.z;
                    if (odx * odx + odz * odz < 2.5f * 2.5f)
                    {
                        // Down: crouch toward full, hold still, and keep turning
                        // toward the shot.
                        c.crouch = Mathf.MoveTowards(c.crouch, 1f, dt * 9f);
                        c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 8f);
                        // This wraps the angle difference into (-π, π] so the body always turns
                        // the short way. The same pattern is used for every facing turn below.
                        float ddd = Mathf.Repeat(Mathf.Atan2(_alertX - c.pos.x, _alertZ - c.pos.z)
                                                 - c.facing + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                        c.facing += ddd * Mathf.Min(1f, dt * 4f);
                        return;
                    }
                    // else: dive toward the cover point - fall through
                }
            }

            if (!running && c.watchT > 0f)
            {
                c.watchT -= dt;
                float wx = c.watchPos.x - c.pos.x, wz = c.watchPos.z - c.pos.z;
                // Within 9 units of the watch point the body stops and faces the scene, and
                // farther out it walks there.
                if (wx * wx + wz * wz < 9f * 9f)
                {
                    // Watching: decelerate to a stop, face the scene, breathe.
                    c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 5f);
                    float wd = Mathf.Repeat(Mathf.Atan2(c.watchAt.x - c.pos.x, c.watchAt.z - c.pos.z)
                                            - c.facing + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                    c.facing += wd * Mathf.Min(1f, dt * 3.0f);
                    c.walkPhase = Mathf.Repeat(c.walkPhase + dt * DuckChance, 1f);
                    return;
                }
                // else: walk to the watch point
            }

            if (c.idleT > 0f && !running)
            {
                // Pausing: decelerate to a stop, face the player.
                c.idleT = Mathf.Max(0f, c.idleT - dt);
                c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 5f);
                if (c.lookT > 0f && _playerT)
                {
                    Vector3 glp = _playerT.position * U;
                    float gd = Mathf.Repeat(Mathf.Atan2(glp.x - c.pos.x, glp.z - c.pos.z)
                                            - c.facing + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                    c.facing += gd * Mathf.Min(1f, dt * 5f);
                }
                return;
            }
            // Posted: hold the post, facing a nearby player.
            Vector3 target;
            if (running && c.duckT > 0f) target = c.duckPos;
            else if (running && c.hasFlee) target = c.fleeTarget;
            else if (!running && c.watchT > 0f && !c.posted) target = c.watchPos;
            else if (c.posted)
            {
                target = c.postPos;
                float pdx = target.x - c.pos.x, pdz = target.z - c.pos.z;
                // Time away from the post grows only while the body is 2.4 or more from it.
                c.postAwayT = pdx * pdx + pdz * pdz < 2.4f * 2.4f ? 0f : c.postAwayT + dt;
                // Long away from the post and unseen at both ends: snap back.
                if (c.postAwayT > 20f && HiddenFromView(c.pos) && HiddenFromView(c.postPos))
                {
                    c.pos = c.postPos;
                    c.facing = c.postFacing;
                    c.moveSpeed = 0f;
                    c.postAwayT = 0f;
                    return;
                }
                if (pdx * pdx + pdz * pdz < 2.4f * 2.4f)
                {
                    c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 6f);
                    float facingTarget = c.postFacing;
                    if (_playerT)
                    {
                        Vector3 pl = _playerT.position * U;
                        float tdx = pl.x - c.pos.x, tdz = pl.z - c.pos.z;
                        // The body turns to a player within 95 units but not within 2, which keeps
                        // the angle from jumping when the player is on top of it.
                        if (tdx * tdx + tdz * tdz < 95f * 95f && tdx * tdx + tdz * tdz > 4f)
                            facingTarget = Mathf.Atan2(tdx, tdz);
                    }
                    float pd = Mathf.Repeat(facingTarget - c.facing + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                    c.facing += pd * Mathf.Min(1f, dt * 3.5f);
                    c.walkPhase = Mathf.Repeat(c.walkPhase + dt * DuckChance, 1f);
                    return;
                }
            }
            else
            {
                if (c.routeIndex < c.route.Length) target = c.route[c.routeIndex];
                else
                {
                    // A finished route retires when it may, otherwise heads off
                    // along its last leg.
                    if (CanGo(c)) { Retire(c, false); return; }
                    if (!c.hasExit)
                    {
                        // Exit the way they came - not back through the player to
                        // the route's far end.
                        int rn = c.route.Length;
                        // The exit heads along the last route leg. It falls back to the current
                        // facing when there are fewer than two points or the last leg is flat
                        // zero.
                        Vector3 back = rn >= 2 ? c.route[rn - 1] - c.route[rn - 2] : Vector3.zero;
                        back.y = 0f;
                        if (back.sqrMagnitude < 1e-6f) back = new Vector3(Mathf.Sin(c.facing), 0f, Mathf.Cos(c.facing));
                        back.Normalize();
                        // The exit point lies 58 units out along that heading.
                        c.routeExit = c.pos + back * 58f;
                        c.routeExit.y = SwingCityBoxes.StreetSurfaceHeightAt(c.routeExit.x, c.routeExit.z);
                        c.hasExit = true;
                    }
                    target = c.routeExit;
                }
            }
            if (_playerT)
            {
                Vector3 op = SwingDetailFocus.Near(_playerT.position) * U;
                float odx = c.pos.x - op.x, odz = c.pos.z - op.z;
                float od = SwingNet.NearestFlat(c.pos / U, Mathf.Sqrt(odx * odx + odz * odz) / U) * U;
                // A free bystander more than 1100 units from the nearest player focus retires, but
                // only where it can't be seen.
                if (!c.posted && od > 1100f && HiddenFromView(c.pos))
                {
                    Retire(c, false);
                    return;
                }
            }
            // Reached the current waypoint: advance (strolling bystanders reach
            // an exit and leave; panicked ones reroute toward their flee point).
            float dx = target.x - c.pos.x, dz = target.z - c.pos.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d < 9f)
            {
                // A ducking runner doesn't count as arrived at its cover point here, since the
                // duck branch above decides whether it stops.
                if (!running || !(c.duckT > 0f))
                {
                    if (c.posted && !(running && c.hasFlee)) { /* held at post */ }
                    else
                    {
                        // A panicked runner at its flee point picks a fresh one.
                        if (running && c.hasFlee)
                        {
                            FleePoint(c);
                        }
                        // Arriving at a kerb: wait there, facing the crossing.
                        else if (HeldAtKerb(c))
                        {
                            c.kerbT += dt;
                            c.moveSpeed += (0f - c.moveSpeed) * Mathf.Min(1f, dt * 6f);
                            // HeldAtKerb is expected to leave crossIndex + 1 pointing inside the
                            // route.
                            Vector3 nextIsland = c.route[c.crossIndex + 1] - c.pos;
                            if (nextIsland.sqrMagnitude > 1e-4f)
                            {
                                float diKerb = Mathf.Repeat(
                                    Mathf.Atan2(nextIsland.x, nextIsland.z) - c.facing + Mathf.PI, Mathf.PI * 2f)
                                    - Mathf.PI;
                                c.facing += diKerb * Mathf.Min(1f, dt * 3.5f);
                            }
                            return;
                        }
                        else if (c.routeIndex < c.route.Length) c.routeIndex++;
                        else c.hasExit = false; // reroute to a fresh stroll heading
                        return;
                    }
                }
            }
            // If d is zero, a target reached under the 9-unit radius has already returned above,
            // so this division sees d of at least 9. The one exception is a ducking runner, who
            // can fall through closer than that.
            dx /= d; dz /= d;
            if (PropSteer(c, ref dx, ref dz, running)) return;
            AheadSteer(c, ref dx, ref dz);
            CrowdSteer(c, ref dx, ref dz, running);
            // Each id gets a fixed pace jitter between 0.82 and 1.18, taken from the golden-ratio
            // fraction of the id.
            float jt = 0.82f + 0.36f * Frac01(c.id * 0.6180339f);
            // A calm civilian in aiming mode walks slowly instead of strolling.
            bool aimCivSlow = !running && c.gunMode == 3;
            // Running pace is about 38 × jitter at scale 1, an aiming walk is 13, and a stroll is
            // 6.9 unless calmPace overrides it.
            float target2 = running ? (28f + c.scale * 10f) * jt
                : (aimCivSlow ? (10.5f + c.scale * 2.5f) * jt
                : (c.calmPace > 0f ? c.calmPace : (4.5f + c.scale * 2.4f) * jt));
            // Near the player, a calm walker slows and steps around them,
            // pausing when very close.
            if (_playerT && !running && !aimCivSlow)
            {
                Vector3 pl2 = _playerT.position * U;
                float pdx = pl2.x - c.pos.x, pdz = pl2.z - c.pos.z;
                float pDist2 = pdx * pdx + pdz * pdz;
                if (pDist2 < 46f * 46f)
                {
                    float pDist = Mathf.Sqrt(pDist2);
                    if (pDist < 0.001f) pDist = 0.001f;
                    // Closeness runs from 0 at 46 units to 1 at the player. Speed falls by up to
                    // 55%, the heading bends away by up to 0.9, and past 0.72 closeness the walker
                    // pauses.
                    float prox = 1f - pDist / 46f;
                    target2 *= 1f - 0.55f * prox;
                    dx -= pdx / pDist * prox * 0.9f;
                    dz -= pdz / pDist * prox * 0.9f;
                    float nDist = Mathf.Sqrt(dx * dx + dz * dz);
                    if (nDist > 1e-4f) { dx /= nDist; dz /= nDist; }
                    c.idleT = Mathf.Max(c.idleT, prox > 0.72f ? DuckChance : 0f);
                }
            }
            SwingSedation.Weave(c, ref dx, ref dz, ref target2);
            c.moveSpeed += (target2 - c.moveSpeed) * Mathf.Min(1f, dt * (running ? 4.5f : 2.8f));
            float sx = c.pos.x + dx * c.moveSpeed * dt;
            float sz = c.pos.z + dz * c.moveSpeed * dt;
            // Gentle keep-out of a parked car's body so a bystander steering down
            // a street lane slides around it instead of stalling on it; the
            // WalkerFree try/slide below handles the rest.
            SwingCarHulls.KeepOut(ref c.pos, 2.028f);
            float preX = c.pos.x, preZ = c.pos.z;
            // A walker already standing inside a blocker or off-limits area is tested more
            // loosely, so it can step out instead of being pinned.
            bool npcOnT = SwingWalkBlockers.Blocked(c.pos.x, c.pos.z, c.pos.y, 0.5f, false)
                          || OffLimits(c.pos.x, c.pos.z, c.pos.y);
            bool stepX = WalkerFree(sx, c.pos.z, c.pos.y, !npcOnT);
            if (stepX) c.pos.x = sx;
            bool stepZ = WalkerFree(c.pos.x, sz, c.pos.y, !npcOnT);
            if (stepZ) c.pos.z = sz;
            // Exactly one axis is blocked, which is the wall-hugging case.
            if (stepX != stepZ)
            {
                // Hugging a wall: slide along the free axis, keeping a
                // consistent slide direction.
                float bDir = stepX ? dx : dz;
                float slideSign;
                if (Mathf.Abs(bDir) > 0.2f) slideSign = Mathf.Sign(bDir);
                else if (c.slideSign != 0f) slideSign = c.slideSign;
                else if (running) slideSign = Mathf.Sign(stepX ? c.pos.x - _alertX + 0.001f : c.pos.z - _alertZ + 0.001f);
                else slideSign = ((c.id & 1) == 0) ? 1f : -1f;
                c.slideSign = slideSign;
                // Panic slides faster than a calm walk.
                float slideV = Mathf.Max(Mathf.Abs(bDir), running ? 0.8f : 0.55f)
                    * c.moveSpeed * dt * slideSign;
                if (stepX)
                {
                    // The slide starts from the position before the step, so it replaces the free
                    // axis move rather than adding to it.
                    float zz = preZ + slideV;
                    if (WalkerFree(c.pos.x, zz, c.pos.y, !npcOnT)) c.pos.z = zz;
                }
                else
                {
                    float xx = preX + slideV;
                    if (WalkerFree(xx, c.pos.z, c.pos.y, !npcOnT)) c.pos.x = xx;
                }
            }
            else if (stepX) c.slideSign = 0f;
            if (!stepX || !stepZ) BumpProps(c, dx, dz, running);
            // Snap to the street surface.
            c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
            float mdx = c.pos.x - preX, mdz = c.pos.z - preZ;
            float moved = Mathf.Sqrt(mdx * mdx + mdz * mdz);
            float wantMove = c.moveSpeed * dt;
            // Stuck: trying to move but making little progress.
            if (wantMove > 0.02f && moved < wantMove * 0.3f) c.stuckT += dt;
            else c.stuckT = Mathf.Max(0f, c.stuckT - dt * 2f);
            if (c.stuckT > (running ? 0.45f : 1.2f))
            {
                c.stuckT = 0f;
                c.slideSign = 0f;
                c.duckT = 0f;
                c.watchT = 0f;
                if (running) FleePoint(c);
                else if (c.routeIndex < c.route.Length) c.routeIndex++;
                else if (c.hasExit)
                {
                    Vector3 away = c.pos - c.routeExit;
                    away.y = 0f;
                    // A stuck exit is pushed 58 units away from the old exit, which sends the
                    // walker the other way.
                    if (away.sqrMagnitude > 1e-4f) c.routeExit = c.pos + away.normalized * 58f;
                    c.routeExit.y = SwingCityBoxes.StreetSurfaceHeightAt(c.routeExit.x, c.routeExit.z);
                }
            }
            // While sliding along a wall, face the actual slide; otherwise face
            // the intended heading.
            float headingX = (stepX != stepZ && moved > wantMove * 0.3f) ? mdx : dx;
            float headingZ = (stepX != stepZ && moved > wantMove * 0.3f) ? mdz : dz;
            float turn = Mathf.Repeat(Mathf.Atan2(headingX, headingZ) - c.facing + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
            c.facing += turn * Mathf.Min(1f, dt * (running ? 6.5f : 3.5f));
            // Walk phase advances by the gait cadence for the current speed and wraps into [0, 1).
            c.walkPhase = Mathf.Repeat(c.walkPhase + dt * SwingBipedAnim.Cadence(c.moveSpeed, in c.gait), 1f);
        }

        /// A civilian body poses every frame while it ragdolls, is conspicuous
        /// (full pose) or is near the eye; far and idle bodies pose at a third
        /// of the frames.
        bool PosedEveryFrame(Civ c)
        {
            // With no eye position known, every body poses each frame.
            if (!_hasEye) return true;
            if (c.state == "ragdoll") return true; // a falling body never freezes
            if (c.mesh != null && c.mesh.FullPose) return true;
            float adx = c.pos.x - _eye.x, adz = c.pos.z - _eye.z;
            // Within 300 units of the eye a body poses every frame, and beyond that it poses one
            // frame in three, staggered by id.
            return adx * adx + adz * adz < PoseNearRange * PoseNearRange;
        }

        /// <summary>Pose a civilian into the presentation transform.</summary>
        void Present(Civ c, float dt)
        {
            // This has to run before posing, because the rig reads the filming level it sets.
            StepPhone(c, dt); // ease the shared filming level the rigs read below
            c.root.position = c.pos / U;
            // The chest defaults to 8.7 × scale above the feet until a rig bone replaces it.
            c.chest = c.pos + new Vector3(0f, 8.7f * c.scale, 0f);
            // A rigged model is posed through the shared biped animation.
            if (c.mesh != null && c.mesh.Rig != null)
            {
                c.root.rotation = Quaternion.identity;
                if (c.state == "ragdoll" && c.rag != null)
                {
                    // Ragdoll bodies are posed every frame, unless held limp.
                    if (!c.mesh.LimpHeld)
                        c.mesh.Rig.PoseFromRagdoll(c.rag);
                    var rigBone = c.mesh.Rig.BoneUpperBody;
                    if (rigBone != null) c.chest = rigBone.position * U;
                    return;
                }
                float poseDt = dt;
                if (!PosedEveryFrame(c))
                {
                    c.poseDt += dt;
                    if (((UnityEngine.Time.frameCount + c.id) % 3) != 0) return;
                    // Skipped frames add up in poseDt, so when the pose does run it advances by
                    // the whole time that passed.
                    poseDt = c.poseDt;
                    c.poseDt = 0f;
                }
                // A full crouch lowers the pose by 1.9 × scale, and the feet are dropped to match.
                float drop = Mathf.Clamp01(c.crouch) * 1.9f * c.scale;
                var bs = new SwingBipedAnim.State
                {
                    PosSource = c.pos - new Vector3(0f, drop, 0f),
                    FacingY = c.facing,
                    SpeedSource = c.moveSpeed,
                    WalkPhase = c.walkPhase,
                    Walk = c.gait,
                    Grounded = true,
                    HitFrac = c.flinch,
                    AttackProg = 0f,
                    AttackKind = "jab",
                    AimPose = 0f,
                    RecoilPose = 0f,
                    DodgePose = 0f,
                    DodgeSide = 0f,
                    FootDrop = -drop,
                    PhonePose = c.filmPose,
                    HandsUp = c.handsUp,
                    Cower = c.cower,
                };
                SwingBipedAnim.Apply(c.mesh.Rig, bs, c.mem, poseDt);
                if (c.doing != null) c.doing.Pose(c, poseDt); // activity handwork over the clip
                var bone = c.mesh.Rig.BoneUpperBody;
                if (bone != null) c.chest = bone.position * U;
                return;
            }
            c.root.rotation = Quaternion.Euler(0f, c.facing * Mathf.Rad2Deg, 0f);
            // The simple-limb swing reaches full size at speed 20 and scales down linearly below
            // that.
            float swing = Mathf.Sin(c.walkPhase * Mathf.PI * 2f) * Mathf.Min(1f, c.moveSpeed / 20f);
            if (c.legL) c.legL.localRotation = Quaternion.Euler(swing * 34f, 0f, 0f);
            if (c.legR) c.legR.localRotation = Quaternion.Euler(-swing * 34f, 0f, 0f);
            if (c.armL) c.armL.localRotation = Quaternion.Euler(-swing * 26f, 0f, 0f);
            if (c.armR) c.armR.localRotation = Quaternion.Euler(swing * 26f, 0f, 0f);
        }

        /// <summary>Build the bystander ragdoll on demand, optionally capturing
        /// the current rig pose.</summary>
        public static SwingRigRagdoll EnsureRagdoll(Civ c, bool capture = false)
        {
            if (c == null) return null;
            // The ragdoll is created once and reused, so later calls only recapture the pose.
            if (c.rag == null) c.rag = new SwingRigRagdoll();
            // Capture the rig's current pose when asked and the rig is built.
            if (capture && c.mesh != null && c.mesh.Rig != null && c.mesh.Rig.RigBuilt)
                c.rag.Capture(c.mesh.Rig.ReadRagdollJointsSource());
            return c.rag;
        }

        /// <summary>Spawn an ejected driver as a launched ragdoll and raise an
        /// alert around it.</summary>
        public static void SpawnEjectedDriver(int outfitId, Vector3 worldMetres, Vector3 inheritedVelocitySource,
            Vector3 outwardUnity, float force = 58f, float up = 19f, float downSeconds = 2.4f, bool lethal = false)
        {
            var inst = Instance;
            if (inst == null) return;
            var c = new Civ
            {
                id = 10000 + outfitId, scale = 0.96f,
                pos = worldMetres * U, chest = worldMetres * U + Vector3.up * 8f,
                facing = Mathf.Atan2(outwardUnity.x, outwardUnity.z),
                routeActive = true, routePanic = true, panicT = 5.0f,
                outOfCar = true, route = Array.Empty<Vector3>(), crossIndex = -1,
                state = "ragdoll", isDead = lethal, downT = lethal ? 30f : downSeconds,
                hitCd = 0.35f,
            };
            inst.Build(c);
            // When Build produces no root, the driver is dropped and never added to the list.
            if (!c.root) return;
            c.root.SetPositionAndRotation(worldMetres, Quaternion.LookRotation(
                outwardUnity.sqrMagnitude > 1e-3f ? outwardUnity.normalized : Vector3.left, Vector3.up));
            c.root.gameObject.SetActive(true);
            var dragRag = EnsureRagdoll(c, true); // fresh upright capture (rig already on the pose)
            if (dragRag != null)
                dragRag.Launch(inheritedVelocitySource, outwardUnity.x, outwardUnity.z,
                    force, up);
            inst._civs.Add(c);
            TriggerAlert(c.pos.x, c.pos.z, 1.8f, 1f);
        }

        /// <summary>Build a seated, lifeless civilian body at the given pelvis
        /// position.</summary>
        public static Civ SeatBody(int outfitId, Vector3 pelvisWorld) => SeatBody(outfitId, pelvisWorld, null, null);

        /// <summary>Build a seated, lifeless civilian body at the given pelvis
        /// position, with an optional outfit and dressing callback. The body is
        /// handed to the replay.</summary>
        public static Civ SeatBody(int outfitId, Vector3 pelvisWorld, Outfit? outfit, System.Action<SwingEnemyMesh> dress)
        {
            var inst = Instance;
            if (inst == null) return null;
            var c = new Civ
            {
                hasPostOutfit = outfit.HasValue, postOutfit = outfit.GetValueOrDefault(),
                postDress = dress, posted = dress != null,
                id = outfitId, scale = 0.96f,
                pos = pelvisWorld * U, chest = pelvisWorld * U + Vector3.up * 4f,
                state = "seated", seated = true, isDead = true,
                route = Array.Empty<Vector3>(),
            };
            inst.Build(c);
            // The posted flag is set only so that Build applies the post outfit and dressing, and
            // it is cleared right after.
            c.posted = false; // only posted while being built and dressed
            if (!c.root) return null;
            // A body with no rig can't ragdoll, so its object is destroyed and null is returned.
            if (c.mesh == null || c.mesh.Rig == null) { UnityEngine.Object.Destroy(c.root.gameObject); return null; }
            c.root.SetPositionAndRotation(pelvisWorld, Quaternion.identity);
            c.root.gameObject.SetActive(true);
            EnsureRagdoll(c); // ragdoll on hand if the body is thrown out later
            SwingReplay.Adopt(c.root.gameObject);
            return c;
        }

        /// <summary>Throw a seated civilian out of the car as a dead ragdoll,
        /// shifted by <paramref name="shiftMetres"/> and launched outward.</summary>
        public static void Unseat(Civ c, Vector3 shiftMetres, Vector3 inheritedVelocitySource,
            Vector3 outwardUnity, float force, float up)
        {
            var inst = Instance; if (inst == null || c == null || !c.root) return;
            c.seated = false; c.outOfCar = true; if (c.route == null) c.route = Array.Empty<Vector3>(); c.crossIndex = -1;
            c.state = "ragdoll"; c.isDead = true; c.downT = 30f;
            c.routeActive = true; c.routePanic = true; c.panicT = 5f; c.hitCd = 0.35f;
            var rag = EnsureRagdoll(c);
            var caught = shiftMetres * U;
            var shiftedPose = new Vector3[15];
            // This assumes the ragdoll has 15 nodes. Shifting every node by the same offset moves
            // the captured pose without changing its shape.
            for (int k = 0; k < 15; k++) shiftedPose[k] = rag.N[k].pos + caught;
            rag.Capture(shiftedPose);
            rag.Launch(inheritedVelocitySource, outwardUnity.x, outwardUnity.z, force, up);
            // Let the brain take the shifted pose as its threshold.
            rag.Think(new Vector3(outwardUnity.x, 0f, outwardUnity.z), force,
                -1, false, true, rag.N[1].pos);
            // Presented positions and facing follow the ragdoll immediately.
            c.chest = rag.N[1].pos;
            var slung = rag.N[0].pos;
            c.pos = new Vector3(slung.x, SwingCityBoxes.StreetSurfaceHeightAt(slung.x, slung.z), slung.z);
            c.facing = Mathf.Atan2(outwardUnity.x, outwardUnity.z);
            // The check guards against adding a body that is already in the list a second time.
            if (!inst._civs.Contains(c)) inst._civs.Add(c);
            TriggerAlert(c.pos.x, c.pos.z, 1.8f, 1f);
        }

        /// Reaction to the player, with the final flag off.
        public static void ByHim(Side side, bool army, bool killed, float amount, string why, Vector3 at) => ByHim(side, army, killed, amount, why, at, false);
    }
}
