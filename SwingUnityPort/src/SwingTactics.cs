/*
 * Decides and carries out combat tactics for gunned crooks and cops. A timed Think pass per
 * opponent picks a tactic string held in o.tac: cover, peek, reload, hurt, flank, advance, flee,
 * or empty. Steer, called for movement, turns that tactic into a move direction, speed, crouch
 * amount and a may-fire flag. Cover comes from FindCover, which scores candidate spots through
 * Consider, using SolidAt and Shielded probes against walker boxes, cars, the van and walk
 * blockers. Shared static state caches MayCloseIn's two nearest room gunners per frame and
 * debounces backup reports across all cops. Bark raises the Shout event under a per-opponent
 * cooldown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Cover / peek / reload / flank / flee tactics for gunned opponents (crooks and cops).
    public static class SwingTactics
    {
        /// <summary>
        /// Divisor applied to the chest position before it is passed to Shout, by both Bark and
        /// BarkCiv.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Minimum height of a room piece above the stand height for it to count as cover, both in
        /// SolidAt's room mode and in FindCover's room-piece pass.
        /// </summary>
        private const float RoomCoverTop = 4.394f;
        /// <summary>
        /// In rooms this is the minimum target distance for cover spots. It is also the radius
        /// inside which only the two gunners picked by MayCloseIn may keep closing, while the
        /// others hold the band in Steer.
        /// </summary>
        public const float RoomStandOff = 30.420002f;
        private const int RoomCloseMost = 2;
        /// <summary>
        /// Per-frame cache for MayCloseIn: the nearest and second-nearest eligible room gunners. It
        /// is rebuilt when _closeFrame differs from Time.frameCount, and the -1 start forces the
        /// first call to fill it.
        /// </summary>
        private static SwingOpponent _close0, _close1; private static int _closeFrame = -1;
        /// <summary>
        /// Bearings tried on each cover ring; FindCover steps by 0.62831855 rad (2π/10), so the ten
        /// bearings go once round the circle.
        /// </summary>
        private const int Bearings = 10;
        /// <summary>
        /// Bark always passes false for the last argument; only BarkCiv forwards a real value.
        /// </summary>
        public static event Action<Vector3, string, string, bool> Shout; // chest, faction, line, woman
        public static void Bark(SwingOpponent o, string line, float gap = 4f)
        {
            if (o == null || Time.time < o.barkT) return;
            // The cooldown is set before the listener check, so a bark with no Shout subscriber
            // still silences this opponent until barkT. With gap 4 the next bark is 4 to 6 s away.
            o.barkT = Time.time + gap + UnityEngine.Random.value * 2f;
            if (Shout == null) return;
            // Uses the second body node when N exists, else a point 9 above the anchor.
            Vector3 chest = o.N != null ? o.N[1].pos : o.anchor + Vector3.up * 9f;
            Shout(chest / U, o.faction, line, false);
        }
        // Non-fighter crowd barks: same event, faction "civ", no cooldown owner.
        public static void BarkCiv(Vector3 chestSource, string line, bool woman)
        {
            if (Shout != null) Shout(chestSource / U, "civ", line, woman);
        }

        /// <summary>
        /// Clears tactic state so the next Think starts fresh. thinkTac gets up to 0.4 s of random
        /// delay, which staggers first thinks of opponents reset together. lastHealth is rebased so
        /// existing damage is not read as a new hit. A full reset also forgets the magazine (mag -1
        /// is refilled on next use), the rout and morale roll, the flank attempt, the backup timer
        /// and the pursuit flag.
        /// </summary>
        public static void Reset(SwingOpponent o, bool full)
        {
            o.tac = ""; o.hasCover = false; o.hasPeek = false; o.coverLow = false;
            o.tacT = 0f; o.thinkTac = UnityEngine.Random.value * 0.4f;
            o.noSightT = 0f; o.losT = 0f; o.crouch = 0f; o.reloadT = 0f; o.pcHas = false;
            o.lastHealth = o.health;
            if (full) { o.mag = -1; o.broke = false; o.moraleChecked = false; o.flankDone = false; o.backupT = 0f; o.tgtFleeing = false; }
        }
        /// <summary>
        /// Gate for this whole tactic layer. It admits only gunned opponents that are not city
        /// crooks or disabled, and army men only while SwingArmyRules.Tactics is on. Crooks then
        /// qualify; cops only while PolicePlayerAggro is false; any other faction is refused.
        /// </summary>
        public static bool Uses(SwingOpponent o)
        {
            if (!o.gun || o.cityCrook || o.populationDisabled) return false;
            if (o.armyMan && !SwingArmyRules.Tactics) return false;
            return o.faction == "crook" || (o.faction == "cop" && !SwingOpponentAI.PolicePlayerAggro);
        }
        /// <summary>
        /// Cops get 10 to 14 rounds and others 12 to 18. Random.value can be exactly 1, which gives
        /// one round more.
        /// </summary>
        private static int MagSize(SwingOpponent o)
        {
            return o.faction == "cop" ? 10 + (int)(UnityEngine.Random.value * 5f)
                                      : 12 + (int)(UnityEngine.Random.value * 7f);
        }

        // 2 = walker-blocking box, 1 = other solid (cars, van, blockers), 0 = nothing.
        // Room: only cover at least RoomCoverTop above the floor blocks.
        public static int SolidAt(float x, float z, float y, bool room = false)
        {
            // Walker boxes are tested first, so a spot inside a box reports 2 even where a car or
            // blocker overlaps it.
            if (SwingCityBoxes.BlocksWalker(x, z, y, 0.5f)) return 2;
            // In room mode only tall walk blockers count. With y = 10, a blocker topping out at 14
            // returns 0, while one at 14.394 or higher returns 1.
            if (room) return SwingWalkBlockers.TopAt(x, z, y, 0.3f) >= y + RoomCoverTop ? 1 : 0;
            // Street vehicles are only checked for sample heights below 14.872; the van and walk
            // blockers below are checked at any height.
            if (y < 14.872001f)
            {
                if (SwingTraffic.CarAt(x, z, null, 0.5f) != null) return 1;
                if (SwingLooseCars.LooseCarAt(x, z, 0.5f)) return 1;
                if (SwingCopCars.CruiserAt(x, z, 0.5f)) return 1;
            }
            if (SwingVanController.VanSolidAt(x, y, z, 0.5f)) return 1;
            if (SwingWalkBlockers.Blocked(x, z, y, 0.3f)) return 1;
            return 0;
        }
        // A stepped ray from the spot toward the threat: the first solid hit, 0 behind nothing.
        private static readonly float[] ShieldSteps = { 3.6f, 6.6f, 9.6f, 12.6f };
        private static readonly float[] RoomShieldSteps = { 2.7f, 4.7f, 7.4f };
        /// <summary>
        /// Returns the SolidAt code of the first solid sample on the way to the threat, so a near
        /// car returns 1 even if a box stands farther along. Samples lie in the ground plane at
        /// p.y; the threat's height is ignored.
        /// </summary>
        public static int Shielded(Vector3 p, Vector3 threat, bool room = false)
        {
            float dx = threat.x - p.x, dz = threat.z - p.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            // A threat closer than 16 always yields 0, so no spot counts as cover against it.
            if (d < 16f) return 0;
            dx /= d; dz /= d;
            float[] st = room ? RoomShieldSteps : ShieldSteps;
            for (int i = 0; i < st.Length; i++)
            {
                int hit = SolidAt(p.x + dx * st[i], p.z + dz * st[i], p.y, room);
                if (hit != 0) return hit;
            }
            return 0;
        }
        /// <summary>
        /// Room mode applies only to army men on floors. It switches SolidAt, Shielded, the cover
        /// search, the stand-off and the walk checks to their room variants.
        /// </summary>
        private static bool InRoom(SwingOpponent o) { return o.armyMan && o.floors; }

        // Per frame only the two closest eligible room gunners (stand state, on the target's
        // level) may close in on the target.
        public static bool MayCloseIn(SwingOpponent o, IReadOnlyList<SwingOpponent> opps, Vector3 tgt)
        {
            // The first caller in a frame builds the cache from its own opps and tgt. Every later
            // caller that frame gets the same two gunners, even with a different list or target.
            if (_closeFrame != Time.frameCount)
            {
                _closeFrame = Time.frameCount; _close0 = _close1 = null;
                float d0 = float.MaxValue, d1 = float.MaxValue;
                for (int wi = 0; wi < opps.Count; wi++)
                {
                    SwingOpponent w = opps[wi];
                    if (w == null || !InRoom(w) || w.populationDisabled || w.Dead) continue;
                    if (w.state != "stand" || w.dismount) continue;
                    // Gunners more than 17 above or below the target are on another level and
                    // never get a slot.
                    if (Mathf.Abs(w.anchor.y - tgt.y) > 17f) continue;
                    float ddx = w.anchor.x - tgt.x, ddz = w.anchor.z - tgt.z;
                    float dd = ddx * ddx + ddz * ddz;
                    // Two-slot top list: a new nearest pushes the old nearest into second place.
                    // Squared distances 50, 20, 30 give (50,-), then (20,50), then (20,30).
                    if (dd < d0) { d1 = d0; _close1 = _close0; d0 = dd; _close0 = w; }
                    else if (dd < d1) { d1 = dd; _close1 = w; }
                }
            }
            // o itself is not checked for eligibility; it passes only if it is one of the two
            // cached gunners.
            return o == _close0 || o == _close1;
        }

        // A room walk leg is refused when a walk blocker lies along it.
        private static bool RoomRunClear(Vector3 from, float dx, float dz, float len)
        {
            // Samples every 2.5 from 3 along the leg, stopping short of len - 2, with a blocker
            // radius of 1.2. For len 10 the samples are at 3 and 5.5; a leg of 5 or less has no
            // samples and is always clear.
            for (float leg = 3f; leg < len - 2f; leg += 2.5f)
                if (SwingWalkBlockers.Blocked(
                        from.x + dx * leg, from.z + dz * leg, from.y, 1.2f)) return false;
            return true;
        }

        // Standable spot that is also 2 m clear of a police cruiser.
        private static bool SpotFree(float x, float z, float y) =>
            SwingOpponentAI.StandingSpotFree(x, z, y) && !SwingCopCars.CruiserAt(x, z, 2f);

        /// <summary>
        /// Scratch buffers overwritten by each FindCover call. Each Vector4 is read as min x, min
        /// z, max x, max z of a room piece, and _tops holds each piece's top height.
        /// </summary>
        private static readonly List<Vector4> _pieces = new List<Vector4>(32);
        private static readonly List<float> _tops = new List<float>(32);
        /// <summary>
        /// Radii around the opponent searched in this order; the search stops after the first ring
        /// that yields any spot.
        /// </summary>
        private static readonly float[] Rings = { 7f, 14f, 22f, 32f, 44f };
        /// <summary>
        /// Turns in radians from straight away, tried by FleeHeading: 0, then ±0.61 (about 35°),
        /// ±1.22 and ±1.83 (about 105°).
        /// </summary>
        private static readonly float[] FleeTurns = { 0f, 0.61f, -0.61f, 1.22f, -1.22f, 1.83f, -1.83f };
        /// <summary>
        /// Global time before which no cop may file another backup report; -99 lets the first
        /// report through at once.
        /// </summary>
        private static float _backupAt = -99f;

        // Cover search: spots behind a parked own van, behind tall room pieces, then rings
        // around the opponent starting away from the threat; the first ring with a hit wins.
        public static bool FindCover(SwingOpponent o, IReadOnlyList<SwingOpponent> opps, Vector3 threat,
            float minT, float maxT, float idealT, bool fight,
            out Vector3 spot, out bool low, out Vector3 peek, out bool hasPeek)
        {
            spot = default(Vector3); peek = default(Vector3); low = false; hasPeek = false;
            Vector3 from = o.anchor;
            float dx = threat.x - from.x, dz = threat.z - from.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            // A threat at the opponent's own position gives no direction, so no cover is searched.
            if (d < 0.001f) return false;
            // Angle pointing from the threat through the opponent and beyond; bearing 0 of each
            // ring starts there.
            float away = Mathf.Atan2(-(dz / d), -(dx / d));
            // best stays negative infinity until Consider accepts a spot, which is how the ring
            // loop detects success.
            float best = float.NegativeInfinity;
            SwingVan van = o.faction == "crook" ? SwingVanController.VanOf(o) : null;
            // The van counts only for crooks, and only while it is initialized, active and moving
            // slower than 2. It must also be within maxT + 30 of the threat.
            if (van != null && van.initialized && van.root != null && van.root.gameObject.activeSelf && van.speed < 2f)
            {
                float vx = van.pos.x - threat.x, vz = van.pos.z - threat.z;
                float vd = Mathf.Sqrt(vx * vx + vz * vz);
                if (vd > 0.001f && vd < maxT + 30f)
                {
                    vx /= vd; vz /= vd;
                    for (int side = -1; side <= 1; side++)
                    {
                        // Candidates sit 17 past the van's centre on the side away from the
                        // threat, offset sideways by -12, 0 and +12. Each gets a bonus of 8 in
                        // Consider.
                        float sx = van.pos.x + vx * 17f - vz * side * 12f;
                        float sz = van.pos.z + vz * 17f + vx * side * 12f;
                        Consider(o, opps, from, threat, sx, sz, minT, maxT, idealT, fight, 8f,
                            ref best, ref spot, ref low, ref peek, ref hasPeek);
                    }
                }
            }
            if (InRoom(o))
            {
                SwingWalkBlockers.Near(7, from.x, from.z, from.y, 75f, _pieces, _tops);
                for (int pi = 0; pi < _pieces.Count; pi++)
                {
                    // Pieces topping out below stand height plus RoomCoverTop are skipped,
                    // matching SolidAt's room rule.
                    if (_tops[pi] < from.y + RoomCoverTop) continue;
                    Vector4 box = _pieces[pi];
                    float cx = (box.x + box.z) * 0.5f, cz = (box.y + box.w) * 0.5f;
                    float hx = (box.z - box.x) * 0.5f, hz = (box.w - box.y) * 0.5f;
                    float ax = cx - threat.x, az = cz - threat.z;
                    float ad = Mathf.Sqrt(ax * ax + az * az);
                    if (ad < 0.001f) continue;
                    ax /= ad; az /= ad;
                    // back is the box's half-extent along the threat direction plus 3.4, which
                    // places the candidate 3.4 past the far face. spread is 0.6 of the cross
                    // extent. For a box with hx 5 and hz 2 and the threat straight along x, back
                    // is 8.4 and spread is 1.2.
                    float back = hx * Mathf.Abs(ax) + hz * Mathf.Abs(az) + 3.4f;
                    float spread = (hx * Mathf.Abs(az) + hz * Mathf.Abs(ax)) * 0.6f;
                    for (int side = -1; side <= 1; side++)
                        Consider(o, opps, from, threat, cx + ax * back - az * side * spread, cz + az * back + ax * side * spread,
                            minT, maxT, idealT, fight, 7f, ref best, ref spot, ref low, ref peek, ref hasPeek);
                }
            }
            for (int ri = 0; ri < Rings.Length; ri++)
            {
                float r = Rings[ri];
                for (int bi = 0; bi < Bearings; bi++)
                {
                    // Each ring is turned a further 0.31 rad, so bearings of successive rings
                    // interleave.
                    float ang = away + bi * 0.62831855f + ri * 0.31f;
                    Consider(o, opps, from, threat, from.x + Mathf.Cos(ang) * r, from.z + Mathf.Sin(ang) * r,
                        minT, maxT, idealT, fight, 0f, ref best, ref spot, ref low, ref peek, ref hasPeek);
                }
                // A nearer ring's spot wins over any farther ring, even one that would score
                // higher. Van and room candidates compete only with ring 0, since any earlier hit
                // ends the search after it.
                if (best > float.NegativeInfinity) return true;
            }
            // On failure the out values keep the defaults set at the top.
            return false;
        }
        // Scores one candidate spot: close to the opponent, near the ideal range, low cover
        // preferred; tall cover needs a clear peek step when fighting; the walk there must be
        // clear and the spot not taken by a mate.
        private static void Consider(SwingOpponent o, IReadOnlyList<SwingOpponent> opps, Vector3 from, Vector3 threat,
            float x, float z, float minT, float maxT, float idealT, bool fight, float bonus,
            ref float best, ref Vector3 spot, ref bool low, ref Vector3 peek, ref bool hasPeek)
        {
            bool room = InRoom(o);
            // Room spots take the stand height near the opponent's floor; street spots take the
            // street surface.
            float y = room ? SwingCityBoxes.StandHeightAt(x, z, from.y) : SwingCityBoxes.StreetSurfaceHeightAt(x, z);
            // A spot more than 3 above or below the opponent is dropped.
            if (Mathf.Abs(y - from.y) > 3f) return;
            float tx = threat.x - x, tz = threat.z - z;
            float td = Mathf.Sqrt(tx * tx + tz * tz);
            if (td < minT || td > maxT) return;
            float mx = x - from.x, mz = z - from.z;
            float md = Mathf.Sqrt(mx * mx + mz * mz);
            // With bonus 0, a spot 14 away that is 120 from the threat, with idealT 95, scores -14
            // - 6.25 = -20.25.
            float score = bonus - md - Mathf.Abs(td - idealT) * 0.25f;
            // Early exit before the costly checks: even the +6 low-cover bonus could not lift this
            // score above best.
            if (score + 6f <= best) return;
            if (!SpotFree(x, z, y)) return;
            var cand = new Vector3(x, y, z);
            int shield = Shielded(cand, threat, room);
            // A spot with nothing solid toward the threat is never cover.
            if (shield == 0) return;
            Vector3 pk = default(Vector3); bool hasPk = false;
            // When the cover is a walker box and fight is true, the spot needs a peek spot 7.5 to
            // one side, across the threat line. The peek spot must be free and unshielded, and
            // side -1 is tried first. With fight false no peek is sought and hasPeek stays false.
            if (shield == 2 && fight)
            {
                float nx = -tz / td, nz = tx / td;
                for (int side = -1; side <= 1 && !hasPk; side += 2)
                {
                    float px = x + nx * side * 7.5f, pz = z + nz * side * 7.5f;
                    float py = room ? SwingCityBoxes.StandHeightAt(px, pz, from.y) : SwingCityBoxes.StreetSurfaceHeightAt(px, pz);
                    var p = new Vector3(px, py, pz);
                    if (SpotFree(px, pz, py) && Shielded(p, threat, room) == 0) { pk = p; hasPk = true; }
                }
                if (!hasPk) return;
            }
            // Low cover (code 1) gets +6, the same margin the early exit allowed for.
            if (shield == 1) score += 6f;
            if (score <= best) return;
            // The walk must be free of walker boxes, at radius 2.2, for all but its last 1. Legs
            // of 1 or less skip the check.
            if (md > 1f && SwingCityBoxes.WalkerClearRun(from.x, from.z, from.y, mx / md, mz / md, md, 2.2f) < md - 1f) return;
            if (room && md > 1f && !RoomRunClear(from, mx / md, mz / md, md)) return;
            // Rejects spots near any other standing, active opponent in opps, whatever its
            // faction. The limit is 16 from a held cover spot or 9 from a body in rooms, and 9 and
            // 5 outside.
            for (int wi = 0; wi < opps.Count; wi++)
            {
                SwingOpponent w = opps[wi];
                if (w == o || w.populationDisabled || w.vanPassenger || w.Dead || w.state != "stand") continue;
                float coverGap = room ? 16f : 9f, bodyGap = room ? 9f : 5f;
                float cdx = w.coverPos.x - x, cdz = w.coverPos.z - z;
                if (w.hasCover && cdx * cdx + cdz * cdz < coverGap * coverGap) return;
                float bdx = w.anchor.x - x, bdz = w.anchor.z - z;
                if (bdx * bdx + bdz * bdz < bodyGap * bodyGap) return;
            }
            // Only a spot that passed every test replaces the outputs; low is set for non-box
            // cover.
            best = score; spot = cand; low = shield == 1; peek = pk; hasPeek = hasPk;
        }

        // Only a few gunners of one side (2 crooks / 3 cops, or the army cap) aim within 500 m at once.
        public static bool FireToken(SwingOpponent o, IReadOnlyList<SwingOpponent> opps)
        {
            // Counts other standing same-faction gunners, with the same armyMan flag and not on
            // army hold, that are aiming or bursting within 500. The caller is refused once that
            // count reaches the cap. With cap 2, one such crook nearby still allows the shot and a
            // second refuses it.
            int cap = o.faction == "cop" ? 3 : 2, firing = 0;
            // A positive SwingArmyRules.FireCap replaces the cap for army men.
            if (o.armyMan && SwingArmyRules.FireCap > 0) cap = SwingArmyRules.FireCap;
            for (int i = 0; i < opps.Count; i++)
            {
                SwingOpponent w = opps[i];
                if (w == o || w.faction != o.faction || w.populationDisabled || w.state != "stand") continue;
                if (w.aiMode != "aim" && w.aiMode != "burst") continue;
                if (w.armyHold || w.armyMan != o.armyMan) continue;
                if ((w.anchor - o.anchor).sqrMagnitude > 500f * 500f) continue;
                if (++firing >= cap) return false;
            }
            return true;
        }

        // Returns true when the shot emptied the magazine and a reload started.
        public static bool OnShot(SwingOpponent o)
        {
            if (!Uses(o) || o.faction != "crook") return false; // cop mag bookkeeping stays untouched
            // mag -1 means unset; the first shot fills the magazine before counting down.
            if (o.mag < 0) o.mag = MagSize(o);
            if (o.mag > 0) o.mag--;
            // A shot made with mag already 0 also starts a reload.
            if (o.mag > 0) return false;
            // thinkTac 0 makes the next Think run at once. Reload then ends at the first think
            // after 2 to 2.8 s.
            o.tac = "reload"; o.reloadT = 2f + UnityEngine.Random.value * 0.8f; o.thinkTac = 0f;
            Bark(o, "reloading");
            return true;
        }

        /// <summary>
        /// Timers advance every call, but decisions run only every 0.38 to 0.54 s, or at once after
        /// a hit. Cops go to ThinkCop. Crooks run the rout test, then their current tactic's
        /// transitions, the flank attempt and finally cover upkeep, leaving o.tac for Steer to act
        /// on.
        /// </summary>
        public static void Think(SwingOpponent o, float dt, IReadOnlyList<SwingOpponent> opps,
            Vector3? foe, Vector3 tgt, bool tgtIsPlayer, float toPL, bool atCar)
        {
            o.tacT += dt; if (o.reloadT > 0f) o.reloadT -= dt;
            // A negative lastHealth is treated as unset, so the first think sees no hit.
            if (o.lastHealth < 0f) o.lastHealth = o.health;
            // With lastHealth 50, health 43 is a hit but 45 is not; the drop must exceed 6.
            bool wasHurt = o.health < o.lastHealth - 6f;
            if (wasHurt) o.thinkTac = 0f; // a hit is answered at once
            o.thinkTac -= dt; if (o.thinkTac > 0f) return;
            float step = 0.38f + UnityEngine.Random.value * 0.16f; o.thinkTac = step;
            if (o.mag < 0) o.mag = MagSize(o);
            // lastHealth is rebased here because the crook path below is skipped.
            if (o.faction == "cop") { ThinkCop(o, step, opps, foe, tgt, toPL, atCar); o.lastHealth = o.health; return; }

            // Crook rout test: once a third or fewer of its van's riders are alive, roll 75%
            // once; a badly hurt crook may also break (30%). A broken crook stays broken.
            if (!o.broke && !(o.armyMan && SwingArmyRules.NoFlee))
            {
                var van = SwingVanController.VanOf(o);
                // Needs a van with at least 3 riders. aliveMates * 3 <= count means a third or
                // fewer are alive: 2 of 6 alive triggers the roll, 3 of 6 does not.
                if (van != null && van.passengers.Count >= 3)
                {
                    int aliveMates = 0;
                    for (int vi = 0; vi < van.passengers.Count; vi++)
                    { var w = van.passengers[vi]; if (!w.populationDisabled && !w.Dead) aliveMates++; }
                    if (aliveMates * 3 <= van.passengers.Count && !o.moraleChecked)
                    {
                        // moraleChecked limits the 75% roll to once per crook until a full Reset.
                        o.moraleChecked = true;
                        o.broke = UnityEngine.Random.value < 0.75f;
                    }
                }
                // With maxHealth 100, each hit taken below 30 health gives a fresh 30% chance.
                if (!o.broke && wasHurt && o.health < o.maxHealth * 0.30f && UnityEngine.Random.value < 0.30f)
                    o.broke = true;
                if (o.broke)
                {
                    // The flee spot is computed into flankPos right away.
                    o.tac = "flee"; o.tacT = 0f; o.hasCover = false; FleeHeading(o, tgt);
                    Bark(o, "retreat", 2f);
                }
            }
            o.lastHealth = o.health;

            if (o.tac == "flee")
            {
                // Flee ends after 12 s or once the target is beyond 260, falling back to cover
                // search. o.broke stays set, so there is no new roll, and later cover searches use
                // the fight ranges.
                if (toPL > 260f || o.tacT > 12f) { o.tac = "cover"; o.tacT = 0f; o.hasCover = false; }
                else FleeHeading(o, tgt);
                return;
            }
            // Advance lasts 3 s, during which Steer hands movement back; then the tactic clears
            // and cover search resumes.
            if (o.tac == "advance") { if (o.tacT > 3f) { o.tac = ""; o.tacT = 0f; } return; }
            if (o.tac == "flank")
            {
                // flank → cover (8 s timeout / at the spot / player right on top of it)
                if (o.tacT > 8f || (o.flankPos - o.anchor).sqrMagnitude < 14f * 14f || toPL < 30f)
                { o.tac = "cover"; o.tacT = 0f; o.hasCover = false; }
                return;
            }
            // The magazine refills only at a think after reloadT runs out; hurt lasts 2.2 s before
            // returning to cover.
            if (o.tac == "reload") { if (o.reloadT <= 0f) { o.mag = MagSize(o); o.tac = "cover"; o.tacT = 0f; } }
            else if (o.tac == "hurt") { if (o.tacT > 2.2f) { o.tac = "cover"; o.tacT = 0f; } }
            // A fresh hit switches to hurt unless the crook is reloading or fleeing or the target
            // is within 22. It can restart a hurt already running.
            if (wasHurt && o.tac != "reload" && o.tac != "flee" && toPL > 22f)
            { o.tac = "hurt"; o.tacT = 0f; Bark(o, "hit", 3f); }

            // A flank is tried only from empty or cover, once per crook (TryFlank sets flankDone),
            // and only with the target between 60 and 360 away.
            if ((o.tac == "" || o.tac == "cover") && !o.flankDone && toPL > 60f && toPL < 360f
                && TryFlank(o, tgt, toPL)) return;
            // fight is true while reloading, hurt or broken. FindCover receives it inverted, so
            // these states accept box cover without a peek spot.
            bool fight = o.tac == "reload" || o.tac == "hurt" || o.broke;
            if (o.tac == "") o.tac = "cover";
            if (o.tac != "cover" && o.tac != "reload" && o.tac != "hurt" && o.tac != "peek") return;

            bool room = InRoom(o);
            float holdMin = room ? 24f : 30f;
            // Held cover is dropped once the target is too near/far from it or it no longer shields.
            if (o.hasCover)
            {
                float tdx = o.coverPos.x - tgt.x, tdz = o.coverPos.z - tgt.z;
                float td2 = tdx * tdx + tdz * tdz;
                // Outside rooms, cover 25 from the target is dropped (under 30), as is cover
                // beyond 330 or cover that no longer shields.
                if (td2 < holdMin * holdMin || td2 > 330f * 330f || Shielded(o.coverPos, tgt, room) == 0) o.hasCover = false;
            }
            // On failure the next think is pushed 1.1 to 1.5 s out, and a cover or peek tactic
            // falls back to empty.
            if (!o.hasCover)
            {
                // Street ranges are minimum 40 with ideal 95, or 34 and 140 in fight states. Rooms
                // use RoomStandOff with ideal 60, or 80 in fight states. maxT is 300 in every
                // case.
                float minT = room ? RoomStandOff : (fight ? 34f : 40f);
                float ideal = room ? (fight ? 80f : 60f) : (fight ? 140f : 95f);
                if (FindCover(o, opps, tgt, minT, 300f, ideal, !fight, out o.coverPos, out o.coverLow, out o.peekPos, out o.hasPeek))
                {
                    o.hasCover = true; o.noSightT = 0f;
                    if (!fight) Bark(o, "cover", 6f);
                }
                else { o.thinkTac = 1.1f + UnityEngine.Random.value * 0.4f; if (o.tac == "cover" || o.tac == "peek") o.tac = ""; }
            }
            // Cover held without sight for 3.5 s → advance.
            if (o.tac == "cover" && o.noSightT > 3.5f && !o.broke) { o.tac = "advance"; o.tacT = 0f; o.hasCover = false; o.noSightT = 0f; }
        }
        // Flee heading: 7 headings around "away from the target", scored by clear run length
        // and how directly they lead away.
        private static void FleeHeading(SwingOpponent o, Vector3 tgt)
        {
            float dx = o.anchor.x - tgt.x, dz = o.anchor.z - tgt.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            // Standing exactly on the target picks +x as away.
            if (d < 0.001f) { dx = 1f; dz = 0f; d = 1f; }
            dx /= d; dz /= d;
            float bestS = float.NegativeInfinity, bx = dx, bz = dz, bDist = 10f;
            for (int k = 0; k < FleeTurns.Length; k++)
            {
                float cs = Mathf.Cos(FleeTurns[k]), sn = Mathf.Sin(FleeTurns[k]);
                float cdx = dx * cs - dz * sn, cdz = dx * sn + dz * cs;
                float lenPB = SwingCityBoxes.WalkerClearRun(o.anchor.x, o.anchor.z, o.anchor.y, cdx, cdz, 90f, 2.2f);
                // Straight away with 45 clear scores 0.65 + 1 = 1.65, while a 35° turn with 90
                // clear scores 1.3 + 0.82 = 2.12, so the open side wins. On a tie the earlier turn
                // is kept.
                float sc = lenPB / 90f * 1.3f + cs;
                if (sc > bestS) { bestS = sc; bx = cdx; bz = cdz; bDist = lenPB; }
            }
            // The spot stops 6 short of the first obstruction but lies at least 10 out; its height
            // comes from the street surface.
            float reach = Mathf.Max(10f, bDist - 6f);
            var flee = new Vector3(o.anchor.x + bx * reach, 0f, o.anchor.z + bz * reach);
            flee.y = SwingCityBoxes.StreetSurfaceHeightAt(flee.x, flee.z);
            // Steer reads flankPos as the flee target while the tactic is flee.
            o.flankPos = flee; // flee spot
        }
        // Flank assignment: with at least 3 standing riders in the van and no flanker yet, the
        // last free rider steers to a spot off to one side of the target. One attempt each.
        private static bool TryFlank(SwingOpponent o, Vector3 tgt, float toPL)
        {
            var van = SwingVanController.VanOf(o);
            if (van == null) return false;
            int alive = 0; SwingOpponent asn = null;
            foreach (var p in van.passengers)
            {
                // Counts only active riders standing outside the van and not dismounting.
                if (p.populationDisabled || p.Dead || p.vanPassenger || p.dismount || p.state != "stand") continue;
                alive++;
                // Any rider already flanking blocks the whole van.
                if (p.tac == "flank") return false; // one flanker at a time
                // asn ends as the last eligible rider in passenger order, so only that rider may
                // flank.
                if (!p.flankDone && p.tac != "reload" && p.tac != "flee") asn = p;
            }
            if (alive < 3 || asn != o) return false;
            float dx = o.anchor.x - tgt.x, dz = o.anchor.z - tgt.z, d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d < 0.001f) return false;
            dx /= d; dz /= d;
            // Odd skin indices flank to the opposite side.
            float hand = (o.skinIdx & 1) == 0 ? 1f : -1f; // flank side by skin index
            float nx = -dz * hand, nz = dx * hand;
            // 0.8 of toPL clamped to 60..140: toPL 100 gives 80, toPL 300 gives 140.
            float s = Mathf.Clamp(toPL * 0.8f, 60f, 140f);
            // Mostly sideways (0.94) with a smaller part (0.35) toward the opponent's side of the
            // target, normalized below.
            float lx = dx * 0.35f + nx * 0.94f;
            float lz = dz * 0.35f + nz * 0.94f;
            float ln = Mathf.Sqrt(lx * lx + lz * lz);
            var ideal = new Vector3(tgt.x + lx / ln * s, 0f, tgt.z + lz / ln * s);
            ideal.y = SwingCityBoxes.StreetSurfaceHeightAt(ideal.x, ideal.z);
            // Set before the spot check, so a failed FreeStandingSpot lookup still uses up the one
            // attempt.
            o.flankDone = true;
            if (!SwingOpponentAI.FreeStandingSpot(ref ideal)) return false;
            o.flankPos = ideal; o.tac = "flank"; o.tacT = 0f; o.hasCover = false;
            Bark(o, "flank", 3f);
            return true;
        }
        /// <summary>
        /// With no foe the tactic is cleared. Otherwise the cop tracks whether the foe is a fleeing
        /// crook and updates noSightT within 420. It files backup reports and seeks cover 58 to 300
        /// from the target with ideal 115, with the peek requirement on.
        /// </summary>
        private static void ThinkCop(SwingOpponent o, float step, IReadOnlyList<SwingOpponent> opps,
            Vector3? foe, Vector3 tgt, float toPL, bool atCar)
        {
            if (foe == null) { o.tac = ""; o.hasCover = false; o.tgtFleeing = false; return; }
            SwingOpponent tOpp = null;
            // The foe opponent is found by exact equality of its chest node with foe; no match
            // leaves tgtFleeing false.
            for (int i = 0; i < opps.Count; i++) if (opps[i].N[1].pos == foe.Value) { tOpp = opps[i]; break; }
            bool wasFleeing = o.tgtFleeing;
            o.tgtFleeing = tOpp != null && tOpp.faction == "crook" && tOpp.tac == "flee";
            // Barks only when pursuit starts, not on every think while it lasts.
            if (o.tgtFleeing && !wasFleeing) Bark(o, "pursuit", 3f);
            // Beyond 420 noSightT is left unchanged.
            if (toPL < 420f) o.noSightT = SwingBullets.GunnerLOS(o, tgt, false) ? 0f : o.noSightT + step;

            // Backup: every 1.5 s count crooks and cops within 260 m; when crooks outnumber,
            // report for a backup cruiser (global 18 s debounce).
            o.backupT -= step;
            if (o.backupT <= 0f)
            {
                o.backupT = 1.5f;
                int aliveCrook = 0, nearPolice = 0;
                for (int i = 0; i < opps.Count; i++)
                {
                    SwingOpponent w = opps[i];
                    if (w.populationDisabled || w.vanPassenger || w.Dead || w.state == "ragdoll") continue;
                    if ((w.anchor - o.anchor).sqrMagnitude > 260f * 260f) continue;
                    if (w.faction == "crook") aliveCrook++;
                    else if (w.faction == "cop") nearPolice++;
                }
                // The counted cops include the caller. With 3 crooks and 2 cops within 260, a
                // report is filed once the global debounce has passed. The 18 s then silences this
                // cop's timer and every cop through _backupAt.
                if (aliveCrook > nearPolice && Time.time > _backupAt)
                {
                    _backupAt = Time.time + 18f;
                    o.backupT = 18f; // report landed
                    SwingCopCars.Report(o.anchor);
                    Bark(o, "backup", 2f);
                }
            }

            // Cover is dropped outside 54–330 m of the target or once it no longer shields.
            if (o.tac == "cover" && o.hasCover)
            {
                float copdx = o.coverPos.x - tgt.x, copdz = o.coverPos.z - tgt.z, cand = copdx * copdx + copdz * copdz;
                // Cops always test street shielding here, whatever their floor.
                if (cand < 54f * 54f || cand > 330f * 330f || Shielded(o.coverPos, tgt) == 0) o.hasCover = false;
            }
            if (o.tac == "cover" && o.noSightT > 3.5f) { o.tac = ""; o.hasCover = false; }
            // At a car, while the foe flees, without sight, or within 58 of the target, cops leave
            // cover and search none this think.
            if (atCar || o.tgtFleeing || o.noSightT > 3.5f || toPL < 58f) { if (o.tac == "cover") { o.tac = ""; o.hasCover = false; } return; }
            if (!o.hasCover)
            {
                // With fight true, box cover must come with a peek spot.
                if (FindCover(o, opps, tgt, 58f, 300f, 115f, true, out o.coverPos, out o.coverLow, out o.peekPos, out o.hasPeek))
                {
                    o.hasCover = true; o.tac = "cover"; o.noSightT = 0f;
                    Bark(o, "cover", 8f);
                }
                else { o.tac = ""; o.thinkTac = 1.2f + UnityEngine.Random.value * 0.4f; }
            }
        }

        // --- movement (tacticsThink → steer override) ---
        // Returns true when the tactic writes the move; `wantAim` = "may fire now".
        public static bool Steer(SwingOpponent o, float dt, IReadOnlyList<SwingOpponent> opps,
            Vector3 tgt, bool tgtIsPlayer, float toPL, float fx, float fz,
            ref float moveX, ref float moveZ, ref float targetSpeed, out bool wantAim)
        {
            wantAim = false;
            float skill = SwingOpponentAI.VillainSkill;
            // Cops chasing a fleeing foe or without sight stand up and hand movement back.
            if (o.faction == "cop" && (o.tgtFleeing || o.noSightT > 3.5f))
            {
                o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 4f);
                return false;
            }

            if (o.tac == "flee")
            {
                // Within 10 of the target a fleeing crook hands movement back.
                if (toPL < 10f) return false;
                o.aiMode = "chase";
                float dx = o.flankPos.x - o.anchor.x, dz = o.flankPos.z - o.anchor.z, d = Mathf.Sqrt(dx * dx + dz * dz);
                // Once within 4 of the flee spot it keeps moving along -(fx, fz), plus 0.3 of the
                // strafe sideways.
                if (d > 4f) { moveX = dx / d; moveZ = dz / d; }
                else { moveX = -fx + fz * o.strafe * 0.3f; moveZ = -fz - fx * o.strafe * 0.3f; }
                // Flee speed is 12.5 plus 3 per unit of VillainSkill.
                targetSpeed = 12.5f + skill * 3f;
                FaceMove(o, moveX, moveZ, dt);
                o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 4f);
                return true;
            }
            if (InRoom(o) && (toPL < RoomStandOff || (o.tac == "advance" && toPL < RoomStandOff + 4f))
                && !MayCloseIn(o, opps, tgt))
            {
                // Not one of the two closest: hold the stand-off band and shoot when free.
                if (o.tac == "advance") { o.tac = "cover"; o.tacT = 0f; o.hasCover = false; o.noSightT = 0f; o.thinkTac = Mathf.Min(o.thinkTac, 0.25f); }
                o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 4f);
                // Below RoomStandOff - 6 (about 24.4) the gunner backs off at 9; otherwise it
                // circles slowly at 2.5.
                bool back = toPL < RoomStandOff - 6f;
                o.aiMode = back ? "backoff" : "circle";
                float inb = back ? -0.85f : 0f;
                moveX = fz * o.strafe * 0.3f + fx * inb;
                moveZ = -fx * o.strafe * 0.3f + fz * inb;
                targetSpeed = back ? 9f : 2.5f;
                // Firing here needs no cover: the cool-down is done, the target is at least 14
                // away, a fire token is free and there is line of sight.
                if (o.attackCool <= 0f && toPL >= 14f && FireToken(o, opps) && SwingBullets.GunnerLOS(o, tgt, tgtIsPlayer)) { wantAim = true; o.noSightT = 0f; }
                return true;
            }
            // Within 22 of the target, or while advancing, the caller's own movement takes over.
            if (toPL < 22f || o.tac == "advance") { o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 4f); return false; }
            if (o.tac == "flank")
            {
                Vector3 fgt = o.flankPos - o.anchor; float fd = Mathf.Sqrt(fgt.x * fgt.x + fgt.z * fgt.z);
                if (fd < 0.001f) return false;
                o.aiMode = "chase";
                moveX = fgt.x / fd; moveZ = fgt.z / fd;
                // Flank speed is 12 plus 3.5 per unit of skill.
                targetSpeed = 12f + skill * 3.5f;
                FaceMove(o, moveX, moveZ, dt);
                o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 4f);
                return true;
            }
            bool hurt = o.tac == "reload" || o.tac == "hurt";
            if (o.tac == "peek" && o.hasPeek)
            {
                float pdx = o.peekPos.x - o.anchor.x, pdz = o.peekPos.z - o.anchor.z;
                float pd = Mathf.Sqrt(pdx * pdx + pdz * pdz);
                o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 5f); o.aiMode = "circle";
                // The peek walk runs at speed 7 for up to 2.5 s of tacT, ending within 2.5 of the
                // peek spot.
                if (pd > 2.5f && o.tacT < 2.5f) { moveX = pdx / pd; moveZ = pdz / pd; targetSpeed = 7f; return true; }
                // at the peek spot (or out of time): back to cover, firing once if in sight
                o.tac = "cover"; o.tacT = 0f;
                if (o.attackCool <= 0f && SwingBullets.GunnerLOS(o, tgt, tgtIsPlayer)) { wantAim = true; o.noSightT = 0f; }
                else o.noSightT++;
                return true;
            }
            if ((o.tac == "cover" || hurt) && o.hasCover)
            {
                Vector3 cgt = o.coverPos - o.anchor; float cd = Mathf.Sqrt(cgt.x * cgt.x + cgt.z * cgt.z);
                if (cd > 3f)
                {
                    o.aiMode = "chase"; moveX = cgt.x / cd; moveZ = cgt.z / cd;
                    float closePitch = o.armyMan && SwingArmyRules.CoverRunSu > 0f ? SwingArmyRules.CoverRunSu
                                       : 13f + skill * 3f;
                    // Speed eases in near the spot: cd * 3 + 4, so 20 away runs at the lesser of
                    // closePitch and 64, and 5 away at most 19.
                    targetSpeed = Mathf.Min(closePitch, cd * 3f + 4f);
                    // Within 12 of the spot the crouch eases toward 0.4, a crouched approach.
                    o.crouch = Mathf.MoveTowards(o.crouch, cd < 12f ? 0.4f : 0f, dt * 3f); // final yards = crouched walk
                    return true;
                }
                // at the spot: settle onto it
                o.aiMode = "circle"; moveX = cgt.x; moveZ = cgt.z; targetSpeed = cd * 2f;
                // A wounded, reloading, or broken gunner far from the target stays crouched and
                // never fires from here.
                if (hurt || (o.broke && toPL > 90f)) // wounded / broken stay crouched
                { o.crouch = Mathf.MoveTowards(o.crouch, 1f, dt * 5f); return true; }
                // Idle at cover: fire when the cool-down, the LOS timer and a fire token allow.
                o.crouch = Mathf.MoveTowards(o.crouch, 1f, dt * 5f);
                if (o.attackCool > 0f) return true;
                o.losT -= dt;
                if (o.losT > 0f) return true;
                // LOS checks run only every 0.3 to 0.5 s. Without a peek step, each failed check
                // adds that interval to noSightT, so seven to twelve failures reach the 3.5 s that
                // Think turns into advance.
                o.losT = 0.3f + UnityEngine.Random.value * 0.2f;
                if (!FireToken(o, opps)) return true;
                if (SwingBullets.GunnerLOS(o, tgt, tgtIsPlayer))
                {
                    wantAim = true; o.noSightT = 0f; if (o.faction == "crook") Bark(o, "suppress", 7f);
                }
                else
                {
                    // LOS blocked: peek step if there is one, else noSightT accrues → advance
                    if (o.hasPeek) { o.tac = "peek"; o.tacT = 0f; }
                    else o.noSightT += o.losT;
                }
                return true;
            }
            // Reloading or hurt without cover backs off at speed 6 with a half strafe.
            if (hurt) // reload / hurt without cover: back off
            { o.aiMode = "backoff"; moveX = -fx + fz * o.strafe * 0.5f; moveZ = -fz - fx * o.strafe * 0.5f; targetSpeed = 6f; o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 4f); return true; }
            o.crouch = Mathf.MoveTowards(o.crouch, 0f, dt * 4f);
            // Cops without cover leave movement to the caller.
            if (o.faction == "cop") return false;
            if (toPL > 160f) return false;
            // A crook within 160 that may fire returns false so the caller moves and aims; only a
            // crook refused a token circles.
            if (o.attackCool <= 0f && FireToken(o, opps)) return false;
            // no token: circle the target at ~90 m while waiting
            o.aiMode = "circle"; float near = Mathf.Clamp((toPL - 90f) / 60f, -1f, 1f);
            // near runs from -1 at 30 or less to +1 at 150 or more, and is 0 at 90. Beyond 90 the
            // crook drifts along (fx, fz), nearer it drifts against it; toPL 120 gives near 0.5
            // and an inward share of 0.4.
            moveX = fz * o.strafe + fx * near * 0.8f; moveZ = -fx * o.strafe + fz * near * 0.8f;
            targetSpeed = 7f + skill * 3f;
            return true;
        }
        // Turn the body toward the move direction.
        private static void FaceMove(SwingOpponent o, float mx, float mz, float dt)
        {
            float m = Mathf.Sqrt(mx * mx + mz * mz);
            if (m < 0.001f) return;
            // Blends forward toward the move direction by dt * 10, capped at 1: about 17% per
            // frame at 60 fps. A zero move leaves the facing alone.
            float t = Mathf.Min(1f, dt * 10f);
            o.forward = new Vector3(o.forward.x + (mx / m - o.forward.x) * t, 0f, o.forward.z + (mz / m - o.forward.z) * t).normalized;
        }
    }
}
