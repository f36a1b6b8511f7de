/*
 * Drives every standing opponent for one tick. StepStanding calls Target, which re-aims through
 * HostileTo every 0.35 to 0.65 s and stores the result as a plain point. It then faces that point,
 * may fetch a police cover post from PoliceCoverPoint and a tactics decision, and runs one branch
 * of the aiMode chain. Next it adds spacing and corpse pushes, moves the anchor one axis at a time
 * past blockers, snaps it to the ground and writes the pose. The static flags CrookAlarm and
 * PolicePlayerAggro, the cover anchors, VillainSkill and the weak Aims table are shared by all
 * bodies. SwingCityBoxes.WalkFloors is set for the body at the start of the tick and cleared on
 * both exits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Swing.UnityPort;

namespace Swing.UnityPort
{
    /// <summary>
    /// Opponent brain: picks each standing opponent's target, steps its aiMode
    /// state machine (chase, circle, attack, guard, dodge, aim, burst, backoff)
    /// and moves its ground-snapped root.
    /// </summary>
    public static class SwingOpponentAI
    {
        /// <summary>
        /// dur is the full swing in seconds and impact is the fraction of dur at which the single
        /// hit check runs. range is the horizontal reach that check needs, and up is the lift
        /// passed with a blow. step is the forward speed used between 14% of the swing and the
        /// impact fraction.
        /// </summary>
        public struct Attack { public float dur, impact, range, power, up, step; }

        /// <summary>
        /// Keyed by attack kind. ChooseAttack and the combo chain only ever produce these four
        /// names.
        /// </summary>
        public static readonly Dictionary<string, Attack> Attacks = new Dictionary<string, Attack>
        {
            { "jab", new Attack { dur = 0.48f, impact = 0.42f, range = 6.7f, power = 20f, up = 7f, step = 5f } },
            { "cross", new Attack { dur = 0.62f, impact = 0.5f, range = 7.2f, power = 27f, up = 10f, step = 6.3f } },
            { "hook", new Attack { dur = 0.68f, impact = 0.54f, range = 6.5f, power = 31f, up = 12f, step = 4.2f } },
            { "kick", new Attack { dur = 0.78f, impact = 0.56f, range = 7.6f, power = 36f, up = 17f, step = 3.8f } }
        };

        /// <summary>
        /// Passed unchanged to SwingCombatWeb.ApplyTug while a body is held.
        /// </summary>
        public static float WebPullPhase;
        /// <summary>
        /// The cover box for role "swat". While its ready flag is false, SWAT get no post.
        /// </summary>
        public static CoverAnchor SwatVanCover;
        /// <summary>
        /// Each patrol cop's own cover box. A cop with no entry gets no post.
        /// </summary>
        public static readonly Dictionary<SwingOpponent, CoverAnchor> PatrolCover = new Dictionary<SwingOpponent, CoverAnchor>();
        /// <summary>
        /// Once set, odd-index crooks go for the nearest cop within 420. Cops without a drawn,
        /// aggro or wanted override go for the nearest living crook at any range instead of within
        /// 320.
        /// </summary>
        public static bool CrookAlarm;
        /// <summary>
        /// A latch. While true, AngerPoliceAtPlayer does nothing more, cops skip their cover posts,
        /// aim at the player and open fire from 18 instead of 54.
        /// </summary>
        public static bool PolicePlayerAggro;
        public static Vector3 CrookAlarmSite;

        /// <summary>
        /// A null kind becomes "", which is not a key, so a null or unknown kind gets jab stats
        /// rather than throwing.
        /// </summary>
        public static Attack Get(string kind) => Attacks.TryGetValue(kind ?? "", out Attack a) ? a : Attacks["jab"];

        // Turns the police on the player: every cop re-aims at the site at once.
        public static void AngerPoliceAtPlayer(Vector3 site, IReadOnlyList<SwingOpponent> opps)
        {
            // Only the first call takes effect, so the alarm site is the first site given.
            if (PolicePlayerAggro) return;
            PolicePlayerAggro = true;
            CrookAlarm = true;
            CrookAlarmSite = site;
            // A null list is tolerated by the loop condition.
            for (int i = 0; opps != null && i < opps.Count; i++)
            {
                SwingOpponent u = opps[i];
                if (u == null || u.faction != "cop") continue;
                // A zero countdown makes Target re-aim on the cop's next tick, instead of after up
                // to 0.65 s. Until then tgtPos already holds the site.
                u.tgtCd = 0f;
                u.tgtPos = site;
                // Caps the cooldown at 0.12 s so cops can act almost at once. A shorter cooldown
                // is kept.
                u.attackCool = Mathf.Min(u.attackCool, 0.12f);
                // Drops an aim or burst at the old target so the cop decides again against the new
                // one.
                if (u.state == "stand" && (u.aiMode == "aim" || u.aiMode == "burst")) u.aiMode = "circle";
            }
        }

        /// <summary>
        /// Copies the attack's stats onto the body and starts the swing at t = 0. Only the duration
        /// scales with VillainSkill. At the default 0.5 the factor is 0.8, so a jab lasts 0.384 s.
        /// Because impact stays a fraction, the hit lands at 0.42 × 0.384 ≈ 0.161 s. comboLeft is
        /// how many follow-ups StepStanding may chain when this swing ends.
        /// </summary>
        public static void BeginAttack(SwingOpponent o, string kind, int comboLeft = 0)
        {
            Attack a = Get(kind);
            o.aiMode = "attack";
            o.attackKind = kind;
            o.attackT = 0;
            o.attackHit = false;
            o.attackDur = a.dur * (1f - VillainSkill * 0.4f);
            o.attackImpact = a.impact;
            o.attackRange = a.range;
            o.attackPower = a.power;
            o.comboLeft = comboLeft;
        }

        /// <summary>
        /// Past 7 units it picks only the two longest reaches: kick 55% (7.6) or cross 45% (7.2).
        /// Closer in, the split is jab 38%, cross 30%, hook 18% and kick 14%. StepStanding calls it
        /// only below 9 units.
        /// </summary>
        public static string ChooseAttack(float dist)
        {
            float r = UnityEngine.Random.value;
            if (dist > 7f) return r < 0.55f ? "kick" : "cross";
            if (r < 0.38f) return "jab";
            if (r < 0.68f) return "cross";
            if (r < 0.86f) return "hook";
            return "kick";
        }

        // A spot a body's foot may not stand on: a walker-blocking box, a car or
        // loose car at street level, or the van's shell.
        public static bool AnchorBlocked(float x, float z, float y)
        {
            // Walker boxes are tested with a 2.2 radius at every height.
            if (SwingCityBoxes.BlocksWalker(x, z, y, 2.2f)) return true;
            // At or above this height the car and loose-car tests are skipped, and only boxes and
            // the van count.
            if (y < 14.872001f)
            {
                if (SwingTraffic.CarAt(x, z, null, 2f) != null) return true;
                if (SwingLooseCars.LooseCarAt(x, z, 2f)) return true;
            }
            return SwingVanController.VanSolidAt(x, y, z, 2f);
        }

        public static bool FootBlocked(float x, float z, float y, float fromX, float fromZ)
        {
            // Used once per axis by StepStanding, with from being where the body stood before the
            // step.
            if (AnchorBlocked(x, z, y)) return true;
            // A blocker only counts where the body was not already inside one.
            return SwingWalkBlockers.Blocked(x, z, y, 1.2f, false)
                && !SwingWalkBlockers.Blocked(fromX, fromZ, y, 0.4f, false);
        }

        // On land, outside the park's pond and clear of every blocker.
        public static bool StandingSpotFree(float x, float z, float y)
        {
            // Stricter than FootBlocked: walk blockers count at radius 2 no matter where the body
            // came from, and the spot must also be land outside the pond.
            return SwingOcean.IsLand(x, z) && !SwingCentralPark.IsInPond(x, z) && !AnchorBlocked(x, z, y)
                && !SwingWalkBlockers.Blocked(x, z, y, 2f, false);
        }

        // The spot itself, else rings of candidates around it at street height.
        public static bool FreeStandingSpot(ref Vector3 p)
        {
            // A free spot is returned untouched, keeping its own y.
            if (StandingSpotFree(p.x, p.z, p.y)) return true;
            // Five rings with radius 5, 10.5, 16, 21.5 and 27 (27 is included), each with 8 points
            // 45° apart. That gives at most 40 candidates, tried inner ring first.
            for (float r = 5f; r <= 27f; r += 5.5f)
            for (int i = 0; i < 8; i++)
            {
                // Each ring is turned by r × 0.37 rad, so rings are staggered. For example, the r
                // = 5 ring starts at 1.85 rad rather than 0.
                float ang = i * 0.7853982f + r * 0.37f;
                float x = p.x + Mathf.Cos(ang) * r, z = p.z + Mathf.Sin(ang) * r;
                // Candidates take the street surface height, not p.y, so a spot found this way is
                // always at street level.
                float y = SwingCityBoxes.StreetSurfaceHeightAt(x, z);
                if (StandingSpotFree(x, z, y)) { p = new Vector3(x, y, z); return true; }
            }
            // When no spot is found, p keeps its original value.
            return false;
        }

        // The point a body's hostility heads for, or null when it has none.
        public static Vector3? HostileTo(SwingOpponent o, IReadOnlyList<SwingOpponent> opps,
            int index, Vector3 playerPos)
        {
            // For a cop or allied soldier, this null becomes noTarget in StepStanding, and the
            // body idles.
            if (o.populationDisabled) return null;

            // A side-fighter's foe overrides all faction rules. When FoeFor finds none, the
            // faction rules below still apply.
            if (SwingSides.FightsFor(o))
            {
                SwingOpponent foe = SwingSides.FoeFor(o, opps);
                // Targets are returned as the chest node N[1] position. OwnerOfChestPos later
                // relies on matching this exact point.
                if (foe != null) return foe.N[1].pos;
            }
            if (o.armyMan)
            {
                // Soldiers hunt only while a job runs and an order stands.
                if (!o.hunts.HasValue || o.ordered == 0 || !SwingJobs.Running)
                    return o.armyAlly ? (Vector3?)null : playerPos;
                return o.hunts.Value;
            }
            if (o.faction == "crook")
            {
                // A hunt point overrides everything else for a crook.
                if (o.hunts.HasValue) return o.hunts.Value;
                // City crooks go for the nearest cop, else the player.
                if (o.cityCrook)
                {
                    // Nearest searches only within 180 and skips downed, removed and van-riding
                    // bodies.
                    SwingOpponent c2 = Nearest(o, opps, "cop", 180f);
                    if (c2 != null) return c2.N[1].pos;
                    return playerPos;
                }
                // While the alarm holds, every other crook goes for the nearest cop.
                if (CrookAlarm && (index & 1) == 1)
                {
                    // Distances run from this crook's anchor to each cop's chest. The loop itself
                    // has no range limit.
                    SwingOpponent best = null; float bd = float.PositiveInfinity;
                    for (int k = 0; k < opps.Count; k++)
                    {
                        SwingOpponent u = opps[k];
                        if (u.populationDisabled || u.faction != "cop" || u.vanPassenger
                            || u.state == "ragdoll" || u.state == "dead") continue;
                        Vector3 pk = u.N[1].pos;
                        float dx = pk.x - o.anchor.x, dz = pk.z - o.anchor.z, l2 = dx * dx + dz * dz;
                        if (l2 < bd) { bd = l2; best = u; }
                    }
                    // Compared squared: 420² = 176400. A farther nearest cop leaves the crook on
                    // the player.
                    if (best != null && bd < 420f * 420f) return best.N[1].pos;
                }
                return playerPos;
            }
            // Cops (and every other faction) from here on.
            if (PolicePlayerAggro || (SwingSides.Shark && SwingWanted.Stars > 0))
                if (!o.drawn && (index & 1) == 1)
                {
                    SwingOpponent c = SwingSides.FightingNear(o, opps, 420f, playerPos);
                    if (c != null) return c.N[1].pos;
                }
            if (PolicePlayerAggro) return playerPos;
            if (o.drawn) return playerPos;
            if (SwingSides.Shark && SwingWanted.Stars > 0) return playerPos;
            // Without the alarm, a cop reacts only to crooks within 320. Beyond that the result is
            // null, so the cop idles.
            if (!CrookAlarm)
            {
                SwingOpponent k = Nearest(o, opps, "crook", 320f);
                return k?.N[1].pos;
            }
            // Alarm on: the nearest living crook, wherever it is.
            SwingOpponent best2 = null; float bd2 = float.PositiveInfinity;
            // With the alarm on, the search has no range limit. It skips allied soldiers and
            // downed bodies and measures from this body's anchor to each crook's chest.
            for (int k = 0; k < opps.Count; k++)
            {
                SwingOpponent u = opps[k];
                if (ReferenceEquals(u, o) || u.populationDisabled || u.vanPassenger
                    || u.state == "ragdoll" || u.state == "dead") continue;
                if (u.faction != "crook") continue;
                if (u.armyAlly) continue;
                Vector3 peAt = u.N[1].pos;
                float dxe = peAt.x - o.anchor.x, dze = peAt.z - o.anchor.z, l2e = dxe * dxe + dze * dze;
                if (l2e < bd2) { bd2 = l2e; best2 = u; }
            }
            return best2?.N[1].pos;
        }

        /// <summary>
        /// Starts the best distance at range², so only bodies strictly inside range qualify,
        /// measured anchor to anchor. Returns null when none does.
        /// </summary>
        private static SwingOpponent Nearest(SwingOpponent o, IReadOnlyList<SwingOpponent> opps, string faction, float range)
        {
            SwingOpponent best = null;
            float bd = range * range;
            for (int i = 0; i < opps.Count; i++)
            {
                SwingOpponent u = opps[i];
                if (ReferenceEquals(u, o) || u.populationDisabled || u.vanPassenger || u.faction != faction) continue;
                // A cop never targets an allied soldier.
                if (o.faction == "cop" && u.armyAlly) continue;
                // A downed or removed body is not a target.
                if (u.state == "ragdoll" || u.state == "dead" || u.corpseRemoved || u.dismount) continue;
                float dx = u.anchor.x - o.anchor.x, dz = u.anchor.z - o.anchor.z, d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = u; }
            }
            return best;
        }

        // A cop's post at his squad's cover box, on the side facing away from
        // the target; the lanes fan out along the box face. Cached per body
        // until the raw post moves.
        public static Vector3? PoliceCoverPoint(SwingOpponent o, int index, Vector3? target)
        {
            // The post lies on the far side of the cover box from the target. (rx, rz) is the unit
            // bearing from target to box. The post sits hold units out along that bearing and lane
            // × postR across it.
            if (o.faction != "cop" || !target.HasValue) return null;
            CoverAnchor cover;
            float postR;
            if (o.role == "swat") { cover = SwatVanCover; postR = 12f; }
            else
            {
                if (!PatrolCover.TryGetValue(o, out cover)) return null;
                postR = 8f;
            }
            if (!cover.ready) return null;
            float rx = cover.pos.x - target.Value.x, rz = cover.pos.z - target.Value.z;
            float rlen = Mathf.Sqrt(rx * rx + rz * rz);
            // When the target sits on the box centre, this keeps the division finite. The bearing
            // is then near zero, so the raw post lands almost on the box centre and the free-spot
            // search takes over.
            if (rlen < 1e-4f) rlen = 1f;
            // A box more than 330 from the target gives no post, so the cop keeps fighting without
            // one.
            if (rlen > 330f) return null; // chase the fight, don't run
            rx /= rlen; rz /= rlen;
            int lanes = o.role == "swat" ? 5 : 3;
            // SWAT use 5 lanes (−2..2) and others use 3 (−1..1). For example, SWAT index 7 gives 7
            // % 5 − 2 = 0, the centre lane, and patrol index 5 gives 5 % 3 − 1 = 1.
            int lane = (index % lanes) - lanes / 2;
            if (o.role == "swat") postR = 9f;
            // The radial keep-off clears the box face exactly.
            float hold = 9f;
            // hold is the distance from the box centre to its edge along the bearing, in the box's
            // rotated frame, clamped to [halfW, halfL] and plus 3.5. For example, halfW 4, halfL
            // 10 and yaw 0 with a bearing of (1, 0) give 4 + 3.5 = 7.5. A 45° bearing gives
            // min(5.66, 14.1) + 3.5 ≈ 9.16. A box without extents keeps 9.
            if (cover.halfW > 0f && cover.halfL > 0f)
            {
                float co = Mathf.Cos(cover.yaw), si = Mathf.Sin(cover.yaw);
                float cc = Mathf.Abs(rx * co - rz * si), ss = Mathf.Abs(rx * si + rz * co);
                hold = Mathf.Clamp(Mathf.Min(cc > 1e-3f ? cover.halfW / cc : 1e6f,
                    ss > 1e-3f ? cover.halfL / ss : 1e6f), cover.halfW, cover.halfL) + 3.5f;
            }
            // (−rz, rx) is perpendicular to the bearing, so lanes fan out across the box face. The
            // height is the street surface at the box centre, not at the post.
            Vector3 raw = new Vector3(cover.pos.x + rx * hold - rz * lane * postR,
                SwingCityBoxes.StreetSurfaceHeightAt(cover.pos.x, cover.pos.z),
                cover.pos.z + rz * hold + rx * lane * postR);
            // The standable search reruns only when the raw post has moved more than 2 units
            // (squared 4). Otherwise the cached pcFixed is returned, which avoids repeating the
            // search every tick.
            if (!o.pcHas || (raw - o.pcRaw).sqrMagnitude > 4f)
            {
                o.pcRaw = raw; o.pcHas = true;
                Vector3 fix = raw;
                bool free = StandingSpotFree(fix.x, fix.z, fix.y);
                // Step further along the bearing until the spot is standable.
                for (float k = 3f; !free && k <= 12f; k += 3f)
                {
                    fix = new Vector3(raw.x + rx * k, 0f, raw.z + rz * k);
                    fix.y = SwingCityBoxes.StreetSurfaceHeightAt(fix.x, fix.z);
                    free = StandingSpotFree(fix.x, fix.z, fix.y);
                }
                // The last resort is the ring search around the raw post. If that also fails,
                // pcFixed stays the raw post even though it is not standable.
                if (!free)
                {
                    fix = raw;
                    FreeStandingSpot(ref fix);
                }
                o.pcFixed = fix;
            }
            return o.pcFixed;
        }

        // Re-aims the chase target on its cadence.
        public static Vector3? Target(SwingOpponent o, float dt, IReadOnlyList<SwingOpponent> opps, int index, Vector3 playerPos)
        {
            // The countdown is randomised to 0.35–0.65 s, so bodies re-aim on different ticks.
            // Between re-aims tgtPos is a frozen point, even when the foe has moved.
            o.tgtCd -= dt;
            if (o.tgtCd <= 0f)
            {
                o.tgtCd = 0.35f + UnityEngine.Random.value * 0.3f;
                o.tgtPos = HostileTo(o, opps, index, playerPos);
                AimInfo aim = Aims.GetOrCreateValue(o);
                // Unity's Vector3 == allows a tiny tolerance. The player flag and the victim body
                // are recorded now, while the chest point still matches its owner exactly.
                aim.player = o.tgtPos.HasValue && o.tgtPos.Value == playerPos;
                aim.body = o.tgtPos.HasValue && !aim.player ? OwnerOfChestPos(opps, o.tgtPos.Value) : null;
            }
            return o.tgtPos;
        }

        public const float MeleeLiftCd = 0.42f;

        /// <summary>
        /// The most bodies allowed mid-attack on the player at once, checked through
        /// PlayerMeleeAttackers.
        /// </summary>
        public const int MeleeTokens = 2;

        /// <summary>
        /// Scales swing length, post-attack cooldown, dodge chance (×0.82), combo chance (×0.68)
        /// and chase and circle speed. At 0.5, chase speed is 8.2 + 2.5 = 10.7.
        /// </summary>
        public static float VillainSkill = 0.5f;

        // What each body aimed at on its last re-aim: the player, or the foe's body.
        private sealed class AimInfo { public bool player; public SwingOpponent body; }
        /// <summary>
        /// Weak keys, so entries do not keep opponents alive. GetOrCreateValue gives a body that
        /// has never re-aimed a blank entry (player false, body null).
        /// </summary>
        private static readonly ConditionalWeakTable<SwingOpponent, AimInfo> Aims = new ConditionalWeakTable<SwingOpponent, AimInfo>();

        /// <summary>
        /// yaw is in radians, as it is fed to Cos and Sin. halfW and halfL are half extents, and a
        /// box with either at zero uses the default hold of 9.
        /// </summary>
        public struct CoverAnchor { public bool ready; public Vector3 pos; public float yaw, halfW, halfL; }

        // A standing opponent's tick: its target, its aiMode state machine, its
        // ground-snapped root and its standing pose. A downed opponent's ragdoll
        // step is the caller's.
        public static void StepStanding(SwingOpponent o, int index, float dt,
            IReadOnlyList<SwingOpponent> opps, Vector3 playerPos, Vector3 playerVel,
            bool activeSlot, ISwingMeleeVictim player)
        {
            // The number of web holds on this body. Above zero, it forces guard and hands movement
            // to SwingCombatWeb.StepReel.
            int heldN = SwingCombatWeb.HeldCountFor(o);
            // Height queries during this tick use the body's floors flag. It is reset to false at
            // the early fall return and at the end.
            SwingCityBoxes.WalkFloors = o.floors;
            // Being webbed cancels any army pin or hold.
            if (heldN > 0 && (o.armyPin || o.armyHold)) { o.armyPin = false; o.armyHold = false; }
            float meleeEngage = o.armyMan ? SwingArmyRules.EngageSu : 420f;
            Vector3? rawTarget = Target(o, dt, opps, index, playerPos);
            // With no target, facing and distance fall back to the player.
            Vector3 target = rawTarget ?? playerPos;
            // Only cops and allied soldiers treat a null target as idle. Any other faction with no
            // target moves against the player.
            bool noTarget = (o.faction == "cop" || (o.armyMan && o.armyAlly)) && !rawTarget.HasValue;
            // A cached target that was the player at the last re-aim, or equals the player's
            // position, counts as aiming at the player. No
            // target at all also counts, since target then falls back to playerPos.
            bool atPlayer = !rawTarget.HasValue || rawTarget.Value == playerPos || Aims.GetOrCreateValue(o).player;
            // Face the target.
            float dx = target.x - o.anchor.x, dz = target.z - o.anchor.z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            // Guards the division below when the body stands on its target.
            if (dist < 0.0001f) dist = 1f;
            float wx = dx / dist, wz = dz / dist;
            // Turns a fraction of the way each tick at rate 8/s, then renormalises. At dt = 1/60
            // that is about 13% per tick.
            float snap = Mathf.Min(1f, dt * 8f);
            // A spared body farther than this keeps its current heading.
            if (o.spared && dist > 60.840004f) snap = 0f;
            o.forward = new Vector3(o.forward.x + (wx - o.forward.x) * snap, 0f,
                o.forward.z + (wz - o.forward.z) * snap).normalized;
            float desired = 0f, moveX = 0f, moveZ = 0f;
            bool useTac = !noTarget && SwingTactics.Uses(o);
            // A cop whose target flees, or who has lost sight for more than 3.5 s, gives up its
            // cover post and chases.
            bool tacChase = useTac && o.faction == "cop" && (o.tgtFleeing || o.noSightT > 3.5f);
            Vector3? policeCover = ((PolicePlayerAggro && o.faction == "cop") || tacChase)
                ? null : PoliceCoverPoint(o, index, rawTarget);
            // Holding means not webbed and either an eased army hold or leaving.
            bool holding = heldN == 0 && ((o.armyHold && o.armyEase) || o.leaving);
            // Tactics think only on active-slot ticks and never while holding or drawn.
            if (useTac && activeSlot && !o.drawHold && !holding)
                SwingTactics.Think(o, dt, opps,
                    rawTarget, target, atPlayer, dist, policeCover.HasValue);

            bool tacSteered = false;
            float cx = policeCover.HasValue ? policeCover.Value.x - o.anchor.x : 0f;
            float cz = policeCover.HasValue ? policeCover.Value.z - o.anchor.z : 0f;
            float coverDist = policeCover.HasValue ? Mathf.Sqrt(cx * cx + cz * cz) : 0f;
            // Timers count down and clamp at 0. Recoil decays 7× faster, so a full kick of 1 is
            // gone in about 0.14 s.
            o.thinkT = Mathf.Max(0f, o.thinkT - dt);
            o.attackCool = Mathf.Max(0f, o.attackCool - dt);
            o.cd = Mathf.Max(0f, o.cd - dt);
            o.recoilT = Mathf.Max(0f, o.recoilT - dt * 7f);
            if (o.gun && !noTarget && !holding)
            {
                // Gunners ease the aim pose toward 1 while aiming and 0.72 otherwise. Everyone
                // else, when not aiming, lowers it at 4/s.
                float aimGoal = o.aiMode == "aim" || o.aiMode == "burst" ? 1f : 0.72f;
                o.aimPose += (aimGoal - o.aimPose) * Mathf.Min(1f, dt * 7f);
            }
            else if (o.aiMode != "aim" && o.aiMode != "burst")
                o.aimPose = Mathf.Max(0f, o.aimPose - dt * 4f);
            // A punch threat matters only within 10 units.
            bool threatened = player != null && player.PunchThreat && dist < 10f;
            // An army hold forces at least 0.6 s of cooldown every tick, so no swing starts. A
            // gunner between 27 and 420 is set to aim with aimT reset to 0.6 each tick, so the aim
            // never counts down into a burst.
            if (o.armyHold && heldN == 0 && !noTarget)
            {
                // Holding fire: no blows or bursts, only a long aim.
                o.attackCool = Mathf.Max(o.attackCool, 0.6f);
                if (o.aiMode == "burst" || o.aiMode == "attack")
                {
                    o.aiMode = "circle"; o.attackT = 0f; o.attackHit = false;
                }
                if (o.gun && !holding && dist > 27f && dist < 420f) { o.aiMode = "aim"; o.aimT = 0.6f; }
            }

            // The chain below is a strict priority order: noTarget, webbed, holding, drawn, dodge,
            // guard, threat reaction, cover run, attack, aim or burst, then the general branch.
            // Only the first matching branch runs each tick.
            if (noTarget)
            {
                o.aiMode = "idle"; o.attackT = 0f; desired = 0f;
                o.aimPose = Mathf.Max(0f, o.aimPose - dt * 4f);
            }
            else if (heldN > 0)
            {
                // guardT is refreshed each held tick, so after release the body still guards and
                // backs off for 0.25 s.
                o.aiMode = "guard"; o.guardT = 0.25f; o.attackT = 0f;
            }
            else if (holding)
            {
                o.aiMode = "idle"; o.attackT = 0f; o.attackHit = false; desired = 0f;
                o.aimPose = Mathf.MoveTowards(o.aimPose, 0.06f, dt * 4f);
                o.lowReady = Mathf.MoveTowards(o.lowReady, 1f, dt * 8f);
            }
            else if (o.drawHold && o.gun)
            {
                // Drawn on the player: face him, aim, and back off when close.
                float px = playerPos.x - o.anchor.x, pz = playerPos.z - o.anchor.z;
                float pd = Mathf.Sqrt(px * px + pz * pz);
                if (pd < 0.001f) pd = 0.001f;
                o.forward = new Vector3(o.forward.x + (px / pd - o.forward.x) * snap, 0f,
                    o.forward.z + (pz / pd - o.forward.z) * snap).normalized;
                o.aiMode = "aim"; o.aimT = 1f; o.attackT = 0f; o.attackHit = false;
                o.attackCool = Mathf.Max(o.attackCool, 0.5f);
                o.aimPose = Mathf.Min(1f, o.aimPose + dt * 5f);
                if (pd < 24f) { moveX = -px / pd; moveZ = -pz / pd; desired = 3.2f; }
                else desired = 0f;
            }
            else if (o.aiMode == "dodge")
            {
                o.dodgeT -= dt;
                // Sideways along the strafe side with a slight backward lean (0.18), at speed 15.
                // When the timer runs out, the body circles with a 0.12–0.34 s cooldown.
                moveX = wz * o.strafe - wx * 0.18f;
                moveZ = -wx * o.strafe - wz * 0.18f;
                desired = 15f;
                if (o.dodgeT <= 0f)
                {
                    o.aiMode = "circle";
                    o.attackCool = 0.12f + UnityEngine.Random.value * 0.22f;
                    o.cd = 0f;
                }
            }
            else if (o.aiMode == "guard")
            {
                o.guardT -= dt;
                // Backs straight away at 2.2 until guardT runs out.
                moveX = -wx; moveZ = -wz; desired = 2.2f;
                if (o.guardT <= 0f)
                {
                    o.aiMode = "circle";
                    o.attackCool = 0.1f + UnityEngine.Random.value * 0.24f;
                }
            }
            else if (threatened && o.thinkT <= 0f && activeSlot)
            {
                // The player is winding up: dodge or guard.
                o.thinkT = 0.22f + UnityEngine.Random.value * 0.22f;
                // At the default skill the dodge chance is 0.5 × 0.82 = 0.41. Otherwise the body
                // guards for 0.34–0.54 s.
                if (UnityEngine.Random.value < VillainSkill * 0.82f)
                {
                    o.aiMode = "dodge";
                    o.dodgeT = o.dodgeDur;
                    o.strafe = UnityEngine.Random.value < 0.5f ? -1 : 1;
                    o.cd = o.dodgeDur * 0.82f;
                }
                else
                {
                    o.aiMode = "guard";
                    o.guardT = 0.34f + UnityEngine.Random.value * 0.2f;
                }
            }
            else if (policeCover.HasValue && coverDist > 9f && o.aiMode != "burst")
            {
                // Run to the cover post.
                o.aiMode = "chase";
                moveX = cx / coverDist; moveZ = cz / coverDist;
                desired = o.role == "swat" ? 7.2f : 6.2f;
            }
            else if (o.aiMode == "attack")
            {
                o.attackT += dt;
                // t runs from 0 to 1 over attackDur, which BeginAttack has shortened by skill.
                float t = o.attackT / o.attackDur;
                Attack atk = Get(o.attackKind);
                if (t > 0.14f && t < o.attackImpact) { moveX = wx; moveZ = wz; desired = atk.step; }
                // The hit is checked only on the first tick with t at or past impact. attackHit
                // stops any repeat.
                if (!o.attackHit && t >= o.attackImpact)
                {
                    o.attackHit = true;
                    // Reach is measured to the target point, which may be up to 0.65 s old. The
                    // target's y plus 5.2 must lie within 5.2 of the attacker's chest.
                    float reach = Mathf.Sqrt((target.x - o.anchor.x) * (target.x - o.anchor.x)
                        + (target.z - o.anchor.z) * (target.z - o.anchor.z));
                    float rise = Mathf.Abs(target.y + 5.2f - o.N[1].pos.y);
                    if (reach < o.attackRange && rise < 5.2f)
                    {
                        // Hooks and kicks pass their own lift. Lighter blows on bodies lift by 6.
                        bool heavy = o.attackKind == "hook" || o.attackKind == "kick";
                        if (atPlayer)
                        {
                            if (player != null) player.TakeMeleeBlow(wx, wz, o.attackPower, atk.up, heavy);
                        }
                        else
                        {
                            // The victim is the body recorded at the last re-aim, else it is
                            // found again from its chest position, because the target is kept
                            // only as a point.
                            SwingOpponent victim = Aims.GetOrCreateValue(o).body ?? OwnerOfChestPos(opps, rawTarget.Value);
                            if (victim != null)
                                SwingOpponentDamage.Hit(victim, wx, wz, o.attackPower, heavy ? atk.up : 6f, o,
                                    null, false, -1, false, false);
                        }
                    }
                }
                if (t >= 1f)
                {
                    // Chains only within 8.2: a jab follows with a cross, and anything else with
                    // hook or kick at 50/50. For example, combo 2 from a jab gives jab, cross,
                    // then hook or kick.
                    if (o.comboLeft > 0 && dist < 8.2f)
                    {
                        string next = o.attackKind == "jab" ? "cross" : UnityEngine.Random.value < 0.5f ? "hook" : "kick";
                        BeginAttack(o, next, o.comboLeft - 1);
                    }
                    else
                    {
                        o.aiMode = "circle";
                        o.attackT = 0f;
                        o.attackHit = false;
                        // At skill 0.5 the cooldown is (0.48–1.2) × 0.675, about 0.32–0.81 s.
                        // Flipping strafe makes the next circle go the other way.
                        o.attackCool = (0.48f + UnityEngine.Random.value * 0.72f) * (1f - VillainSkill * 0.65f);
                        o.strafe *= -1;
                    }
                }
            }
            else if (o.aiMode == "aim" || o.aiMode == "burst")
            {
                o.aimPose = Mathf.Min(1f, o.aimPose + dt * 5f);
                if (o.faction == "cop")
                {
                    // While aiming, cops only sidestep slowly, tactical cover users barely move,
                    // and others strafe with a slight advance.
                    moveX = wz * o.strafe * 0.22f;
                    moveZ = -wx * o.strafe * 0.22f;
                    desired = o.aiMode == "burst" ? 1.15f : 1.55f;
                }
                else if (useTac && o.hasCover && o.tac == "cover")
                {
                    moveX = wz * o.strafe * 0.15f;
                    moveZ = -wx * o.strafe * 0.15f;
                    desired = 0.8f;
                }
                else
                {
                    moveX = wz * o.strafe + wx * 0.22f;
                    moveZ = -wx * o.strafe + wz * 0.22f;
                    desired = o.aiMode == "burst" ? 3.8f : 3f;
                }
                if (atPlayer && player != null && player.IsDown)
                {
                    o.aiMode = "circle"; o.attackCool = 1.1f;
                }
                else if (dist < 14f || dist > Mathf.Max(460f, meleeEngage + 40f))
                {
                    o.aiMode = "circle"; o.attackCool = 0.4f;
                }
                else if (o.aiMode == "aim")
                {
                    o.aimT -= dt;
                    if (o.aimT <= 0f)
                    {
                        o.aiMode = "burst";
                        // Random.value is below 1, so a burst is 3, 4 or 5 shots.
                        o.burstN = 3 + (int)(UnityEngine.Random.value * 3f);
                        o.shotT = 0f;
                    }
                }
                else
                {
                    o.shotT -= dt;
                    // Line of sight is tested only when a shot is due. Pinning the player lets him
                    // fire without it.
                    if (o.shotT <= 0f && !SwingBullets.GunnerLOS(o, target, atPlayer)
                        && !(atPlayer && SwingCover.Pinning(o)))
                    {
                        // Lost the line of fire.
                        o.aiMode = "circle";
                        o.attackCool = 0.6f + UnityEngine.Random.value * 0.6f;
                    }
                    else if (o.shotT <= 0f)
                    {
                        // With no bullet system, the shot still counts against the burst.
                        if (SwingBullets.Instance != null)
                            SwingBullets.Instance.FireGunnerShot(o, target, atPlayer, playerVel);
                        o.shotT = 0.13f;
                        o.recoilT = 1f;
                        bool tacStop = useTac && SwingTactics.OnShot(o);
                        o.burstN--;
                        if (o.burstN <= 0 || tacStop)
                        {
                            o.aiMode = "circle";
                            // A tactics stop gives a short 0.4 cooldown. A finished burst gives
                            // 1.2–2.6 s.
                            o.attackCool = tacStop ? 0.4f : 1.2f + UnityEngine.Random.value * 1.4f;
                        }
                    }
                }
            }
            else
            {
                // Steer runs only when the cheaper conditions before it pass. If it returns false,
                // the later branches choose instead.
                if (useTac && activeSlot && dist < meleeEngage && !policeCover.HasValue &&
                    SwingTactics.Steer(o, dt, opps, target, atPlayer, dist, wx, wz, ref moveX, ref moveZ, ref desired, out bool tacAim))
                {
                    tacSteered = true;
                    // Only from 14 up, because the aim branch would drop the aim at once below 14.
                    if (tacAim && dist >= 14f) { o.aiMode = "aim"; o.aimT = 0.4f + UnityEngine.Random.value * 0.3f; }
                }
                else if (useTac && activeSlot && o.faction == "cop" && policeCover.HasValue && dist > 54f &&
                    (o.attackCool > 0f || (o.noSightT > 0f && o.noSightT <= 3.5f)))
                {
                    // At the post: drift sideways while cooling down or out of sight.
                    o.aiMode = "circle";
                    // Here the post is within 9 (farther runs to it), so the pull back of cx × 0.1
                    // is at most 0.9 beside the sideways drift.
                    moveX = wz * o.strafe * 0.2f + cx * 0.1f;
                    moveZ = -wx * o.strafe * 0.2f + cz * 0.1f;
                    desired = 1.2f;
                }
                else if (activeSlot && dist < (o.gun ? meleeEngage : 78f))
                {
                    // The minimum distance to open fire: 54 for cops, 18 under aggro, and 26 for
                    // others.
                    float gunEngage = (o.faction == "cop") ? (PolicePlayerAggro ? 18f : 54f) : 26f;
                    bool standing = !atPlayer || player == null || !player.IsDown;
                    // Without tactics and outside the army, fire needs no token. Otherwise
                    // FireToken must grant one.
                    if (o.gun && dist > gunEngage && o.attackCool <= 0f && standing
                        && ((!useTac && !o.armyMan) || SwingTactics.FireToken(o, opps))
                        && (SwingBullets.GunnerLOS(o, target, atPlayer) || (atPlayer && SwingCover.Pinning(o))))
                    {
                        o.aiMode = "aim"; o.aimT = 0.55f + UnityEngine.Random.value * 0.35f;
                    }
                    else if (o.faction == "cop" && dist < gunEngage)
                    {
                        // Inside a cop's gun band: back off instead of clinching.
                        o.aiMode = "backoff";
                        moveX = -wx + wz * o.strafe * 0.22f;
                        moveZ = -wz - wx * o.strafe * 0.22f;
                        desired = 4.8f;
                    }
                    else if (dist > 12f || (dist >= 9f && !o.gun && o.attackCool <= 0f))
                    {
                        o.aiMode = "chase";
                        moveX = wx; moveZ = wz;
                        desired = 8.2f + VillainSkill * 5f;
                        float armySpeed = o.armyHeavy ? SwingArmyRules.ArmourChaseSu : SwingArmyRules.ChaseSu;
                        if (o.armyMan && armySpeed > 0f) desired = armySpeed;
                    }
                    else if (dist < 5.4f)
                    {
                        o.aiMode = "backoff";
                        moveX = -wx + wz * o.strafe * 0.42f;
                        moveZ = -wz - wx * o.strafe * 0.42f;
                        desired = 6.2f;
                    }
                    else
                    {
                        // Circles with a slight inward lean at 5.2 + 3.5 × skill, which is 6.95 at
                        // 0.5. Attacks start only below 9 with the cooldown spent.
                        o.aiMode = "circle";
                        moveX = wz * o.strafe + wx * 0.1f;
                        moveZ = -wx * o.strafe + wz * 0.1f;
                        desired = 5.2f + VillainSkill * 3.5f;
                        if (o.attackCool <= 0f && dist < 9f)
                        {
                            bool atP = atPlayer;
                            // At most two opponents swing at the player at once.
                            if (atP && PlayerMeleeAttackers(opps) >= MeleeTokens)
                                o.attackCool = 0.16f + UnityEngine.Random.value * 0.26f;
                            else
                            {
                                string kind = ChooseAttack(dist);
                                // The combo chance is 0.34 at skill 0.5. A combo then has 2
                                // follow-ups 45% of the time and 1 otherwise.
                                int combo = UnityEngine.Random.value < VillainSkill * 0.68f
                                    ? (UnityEngine.Random.value < 0.45f ? 2 : 1) : 0;
                                // Set before BeginAttack so the attacker cap sees it.
                                o.atPlayer = atP;
                                BeginAttack(o, kind, combo);
                            }
                        }
                    }
                }
                else
                {
                    o.aiMode = "idle"; desired = 0f;
                }
            }

            // Stand up to fight; crouch at a close cover post.
            if (o.aiMode == "aim" || o.aiMode == "burst" || o.aiMode == "attack" || heldN > 0) o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 6f);
            else if (useTac && o.faction == "cop" && policeCover.HasValue && coverDist <= 9f)
                o.crouch = Mathf.MoveTowards(o.crouch, 0.8f, dt * 4f);
            else if (!tacSteered) o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 4f);
            // Spacing between standing bodies.
            for (int i = 0; i < opps.Count; i++)
            {
                SwingOpponent u = opps[i];
                if (ReferenceEquals(u, o) || u.populationDisabled || u.state != "stand") continue;
                float jx = o.anchor.x - u.anchor.x, jz = o.anchor.z - u.anchor.z;
                float d = Mathf.Sqrt(jx * jx + jz * jz);
                if (d > 0f && d < 4.2f) { moveX += jx / d * (4.2f - d) * 0.65f; moveZ += jz / d * (4.2f - d) * 0.65f; }
            }
            // Corpses push living bodies away and to the side before they arrive.
            for (int i = 0; i < opps.Count; i++)
            {
                SwingOpponent u = opps[i];
                if (ReferenceEquals(u, o) || u.populationDisabled || u.corpseRemoved || !u.Dead) continue;
                // Uses the corpse's node 0. Within 13, the push is (13 − ed) × 0.24, so 1.92 at ed
                // = 5, with a sideways share on the strafe side.
                Vector3 ua = u.N[0].pos;
                float ex = o.anchor.x - ua.x, ez = o.anchor.z - ua.z;
                float ed = Mathf.Sqrt(ex * ex + ez * ez);
                if (ed > 0.01f && ed < 13f)
                {
                    float push = (13f - ed) * 0.24f;
                    float pxn = ex / ed, pzn = ez / ed;
                    float sgn = o.strafe == 0 ? 1f : o.strafe;
                    moveX += (pxn - pzn * sgn * 0.65f) * push;
                    moveZ += (pzn + pxn * sgn * 0.65f) * push;
                }
            }
            // An ordered move overrides the direction and speed chosen above. Arriving within 5
            // clears the order and pins the body.
            if (o.armyGo.HasValue && heldN == 0)
            {
                // Ordered move: walk there, then pin.
                float gx = o.armyGo.Value.x - o.anchor.x, gz = o.armyGo.Value.z - o.anchor.z;
                float gd = Mathf.Sqrt(gx * gx + gz * gz);
                if (gd < 5f) { o.armyGo = null; o.armyPin = true; }
                else { o.armyPin = false; moveX = gx / gd; moveZ = gz / gd;
                    desired = o.armyGoSpeed; }
            }
            SwingSedation.Weave(o, ref moveX, ref moveZ, ref desired);
            // Only a direction is kept. Speed comes from desired through moveSpeed, and a zero
            // vector stays zero.
            float blen = Mathf.Sqrt(moveX * moveX + moveZ * moveZ);
            if (blen > 0f) { moveX /= blen; moveZ /= blen; }
            // Recorded before any movement this tick.
            o.lastAnchor = o.anchor;
            if (heldN > 0)
            {
                SwingCombatWeb.StepReel(o, dt, wx, wz, playerPos, heldN);
            }
            else
            {
                o.pullAge = 0f; o.pullDirX = 0f; o.pullDirZ = 0f; o.pullPassed = false;
                // Leftover pull velocity decays to 8% per second.
                o.pullVX *= Mathf.Pow(0.08f, dt); o.pullVZ *= Mathf.Pow(0.08f, dt);
                // Speed eases toward desired at 7/s instead of jumping.
                o.moveSpeed += (desired - o.moveSpeed) * Mathf.Min(1f, dt * 7f);
                Vector3 np = o.anchor;
                // A pinned body does not move but is still ground-snapped below.
                if (o.armyPin) o.moveSpeed = 0f;
                else
                {
                    // Each axis is tested separately, so a body slides along a blocker. The z test
                    // already uses the accepted x.
                    float nx = o.anchor.x + moveX * o.moveSpeed * dt, nz = o.anchor.z + moveZ * o.moveSpeed * dt;
                    if (!FootBlocked(nx, np.z, np.y, np.x, np.z)) np.x = nx;
                    if (!FootBlocked(np.x, nz, np.y, np.x, np.z)) np.z = nz;
                }
                float py = SwingCityBoxes.StandHeightAt(np.x, np.z, np.y, out float pts);
                // On floors, a drop of more than 8 means the body walked off an edge. It falls
                // instead, with WalkFloors cleared and the pose step skipped.
                if (o.floors && py < np.y - 8f)
                {
                    o.anchor = np; SwingCityBoxes.WalkFloors = false;
                    SwingOpponentDamage.Fall(o, moveX * o.moveSpeed, moveZ * o.moveSpeed);
                    return;
                }
                np.y = py; o.anchor = np;
                NoteFloor(o, py, pts);
            }
            // Stride rate grows with speed: 2.2 at rest, plus 0.72 per unit of speed.
            o.walkPhase += dt * (2.2f + o.moveSpeed * 0.72f);
            // The stance pose is written before the stagger and sway offsets are added on top.
            SwingOpponentPose.Write(o, 1f);
            if (o.staggerT > 0f)
            {
                o.staggerT = Mathf.Max(0f, o.staggerT - dt);
                // u runs from 0 to 1 over staggerDur, and sin(πu) peaks mid-stagger. For example,
                // staggerDur 0.4 with 0.2 left gives a pulse of 1.
                float u = 1f - (o.staggerT / o.staggerDur);
                float pulse = Mathf.Sin(Mathf.PI * Mathf.Min(1f, u));
                ApplyStagger(o, pulse);
            }
            SwingSedation.Sway(o);
            if (heldN > 0) SwingCombatWeb.ApplyTug(o, dt, playerPos, heldN, WebPullPhase);
            SwingCityBoxes.WalkFloors = false;
        }

        // Tracks whether a body stands on a floor above the street and logs it
        // once per body.
        private static void NoteFloor(SwingOpponent o, float stand, float street)
        {
            // The body counts as on a floor when its stand height is more than 0.5 from the
            // street. Soldiers keep the flag once set, while other bodies clear it on the street.
            bool on = Mathf.Abs(stand - street) > 0.5f;
            if (on) o.floors = true;
            else if (!o.armyMan) o.floors = false;
            // Logs at most once per body. A non-army body on the street neither logs nor uses up
            // its one message.
            if (o.floorSaid || (!on && !o.armyMan)) return;
            o.floorSaid = true;
            // The log prints heights divided by 6.76 with a metre suffix. The zone is looked up
            // one unit above that scaled point.
            Vector3 u = o.anchor / 6.76f;
            string inZone = SwingDam.ZoneOf(u + Vector3.up);
            // A soldier on the street outside any zone uses up its message silently.
            if (!on && inZone == null) return;
            Debug.Log("[SWING] army · floors · a " + (o.armyMan ? "soldier" : o.faction)
                + " stands at " + u.y.ToString("0.00") + " m"
                + (inZone != null ? " in " + inZone : "")
                + (on ? " on the floor under him (the street's height here is " + (street / 6.76f).ToString("0.00") + " m)"
                      : " on the floor at the plateau's height")
                + (o.armyPin ? ", pinned" : "") + (o.armyHold ? ", holding fire" : ""));
        }

        // The stagger offset, applied after the stance pose so it is not overwritten.
        private static readonly int[] StaggerNodes = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        /// <summary>
        /// Per-node shares of the stagger. For example, node 1 at pulse 1 moves 0.55 of the stagger
        /// vector and drops 0.088.
        /// </summary>
        private static readonly float[] StaggerWeights =
            { 0.14f, 0.55f, 0.72f, 0.9f, 0.68f, 0.68f, 0.76f, 0.76f, 0.82f, 0.82f, 0.06f, 0.06f };

        /// <summary>
        /// Shifts nodes 0–11 by the weighted stagger vector and lowers them slightly. prev is set
        /// to the new position, so each pair stays equal after the shift.
        /// </summary>
        private static void ApplyStagger(SwingOpponent o, float pulse)
        {
            for (int i = 0; i < StaggerNodes.Length; i++)
            {
                SwingOpponent.Node nd = o.N[StaggerNodes[i]];
                float w = StaggerWeights[i] * pulse;
                nd.pos = new Vector3(nd.pos.x + o.staggerX * w, nd.pos.y - 0.16f * w,
                    nd.pos.z + o.staggerZ * w);
                nd.prev = nd.pos;
            }
        }

        // How many opponents are currently mid-attack on the player.
        private static int PlayerMeleeAttackers(IReadOnlyList<SwingOpponent> opps)
        {
            // Counts every enabled body in attack mode flagged at the player, whatever its state.
            // The caller is checked before it starts, so it is not counted.
            int n = 0;
            for (int i = 0; i < opps.Count; i++)
            {
                if (!opps[i].populationDisabled && opps[i].aiMode == "attack" && opps[i].atPlayer) n++;
            }
            return n;
        }

        // The opponent whose chest node sits at the given position.
        private static SwingOpponent OwnerOfChestPos(IReadOnlyList<SwingOpponent> opps, Vector3 chestPos)
        {
            // Exact position match. Returns the first body found, or null once the chest has moved
            // off the point.
            for (int i = 0; i < opps.Count; i++)
            {
                if (opps[i].N[1].pos == chestPos) return opps[i];
            }
            return null;
        }
    }
}
