using Swing.UnityPort;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// What happens when something hits an enemy: how much a hit deals, who answers for it,
    /// how he goes down, and how he gets back up.
    /// </summary>
    public static class SwingOpponentDamage
    {
        // Every hit's damage is divided by this: lower means harder hits.
        public static float Toughness = 0.6f;
        /// <summary>The damage of a hit. An explicit damage wins; otherwise it follows force and lift,
        /// clamped to 8..75.</summary>
        public static float HitDamage(float force, float up, float? explicitDamage = null)
        {
            if (explicitDamage.HasValue)
            {
                // An explicit damage bypasses the force formula and the 75 cap, but it never goes
                // below zero.
                return Mathf.Max(0f, explicitDamage.Value);
            }

            // A negative force or lift counts as zero. For example, force 200 and lift 100 give 10
            // + 48 + 5 = 63, and anything past 75 is cut to 75.
            return Mathf.Max(8f, Mathf.Min(75f, 10f + Mathf.Max(0f, force) * 0.24f + Mathf.Max(0f, up) * 0.05f));
        }

        // Bullet damage multiplier per hit node.
        private static readonly float[] LocationMul =
        {
            1.2f,
            1.7f,
            4.0f,
            4.0f,
            1.0f, 1.0f,
            0.7f, 0.7f,
            0.5f, 0.5f,
            1.0f, 1.0f,
            0.7f, 0.7f,
            0.5f, 0.5f
        };

        /// <summary>
        /// A node outside the table, including -1 for "no node", gets a neutral multiplier of 1.
        /// </summary>
        public static float BulletLocationMul(int node) =>
            node >= 0 && node < LocationMul.Length ? LocationMul[node] : 1f;

        // -- The timed get-up -------------------------------------------------------------------------------
        //
        // Per-node start and end of the get-up blend, as fractions of the recovery time.
        private static readonly float[] GetupStart = { 0.28f, 0.34f, 0.38f, 0.40f, 0.34f, 0.34f, 0.08f, 0.08f, 0.00f, 0.00f, 0.24f, 0.24f, 0.10f, 0.12f, 0.00f, 0.02f };
        /// <summary>
        /// Each end must come after its start in the same index, or GetupBlend snaps that node.
        /// </summary>
        private static readonly float[] GetupEnd =   { 0.86f, 0.92f, 0.95f, 0.98f, 0.92f, 0.92f, 0.58f, 0.58f, 0.42f, 0.42f, 0.82f, 0.82f, 0.62f, 0.64f, 0.48f, 0.50f };

        static SwingOpponentDirector _director;   // for angering the police
        static int _upSaid;                       // floor log lines, at most 40
        /// <summary>Non-zero while a peer's blow is being applied; such a blow books nothing here.</summary>
        public static int ByPeer;

        /// <summary>How long a hit asked of the host keeps the man marked as hurt.</summary>
        public const float NetHurtHold = 1.2f;
        /// <summary>Default max health when none is set.</summary>
        public const float LimbOff = 100f;

        /// <summary>
        /// Applies a hit to a man: damage, the blame for it, and his fall, stagger or block.
        /// </summary>
        public static void Hit(SwingOpponent o, float nx, float nz, float force, float up,
                               SwingOpponent attacker = null, float? damage = null, bool worldAttacker = false,
                               int hitNode = -1, bool bullet = false, bool his = false)
        {
            if (o == null || o.populationDisabled)
            {
                return;
            }

            // A carried man ignores blows that aren't from a man or the world.
            if (o.carried)
            {
                // A man being carried only takes blows from another man or from the world that
                // aren't his.
                if (attacker == null && (!worldAttacker || his))
                {
                    return;
                }
                Debug.Log("[SWING] carry · a blow that isn't his on the man on his shoulder (" +
                          (bullet ? "a round" : attacker != null ? "a man's" : "the world's") + ", " +
                          force.ToString("0") + ")");
            }

            if (SwingNet.Following)
            {
                // A following client only asks the host about its own blows.
                if (attacker != null || (worldAttacker && !his))
                {
                    return;
                }
                // The client still goes on to play the hit locally, and netHurtUntil keeps him
                // marked as hurt until the host answers.
                SwingNet.OppHitAsk(o, nx, nz, force, up, damage, hitNode, bullet);
                o.netHurtUntil = Time.unscaledTime + NetHurtHold;
            }

            // This is read before any branch below changes the state, so the network hand-off at
            // the end sees the pose he was hit in.
            bool wasStanding = o.state == "stand";

            // While the cooldown runs, only bullets get through. This stops one swing from landing
            // several times over consecutive frames.
            if (o.cd > 0f && !bullet)
            {
                return;
            }

            // A standing guard blocks anything short of a heavy blow or a bullet and steps back instead.
            if (o.state == "stand" && o.aiMode == "guard" && force < 96f && !bullet)
            {
                o.staggerX = nx * 1.05f; o.staggerZ = nz * 1.05f; o.staggerT = o.staggerDur;
                o.guardT = Mathf.Max(0f, o.guardT - 0.25f);      // a block wears the guard down
                o.cd = 0.16f; o.attackCool = 0.18f;
                return;
            }

            bool dead = o.Dead;
            float healthBefore = o.health;
            // This is worked out before the health changes, so a man who was already dead never
            // triggers Crossed a second time.
            bool giveFirst = attacker == null && (!worldAttacker || his) && ByPeer == 0 && !dead;
            // A raw hit is divided by Toughness, floored at 0.05 so a zero or negative setting
            // cannot blow up the damage. With the default 0.6, a raw 63 becomes 105.
            float dmg = HitDamage(force, up, damage) / Mathf.Max(0.05f, Toughness);
            if (bullet) dmg *= BulletLocationMul(hitNode);
            bool killed;
            int brainJoint;
            if (!dead)
            {
                var raceOf = SwingMorality.ClassOf(o);
                if (o.maxHealth <= 0f) o.maxHealth = LimbOff;
                // Health is first pulled down to maxHealth and then floored at zero, so it stays
                // within 0..maxHealth.
                o.health = Mathf.Max(0f, Mathf.Min(o.maxHealth, o.health) - dmg);

                Vector3 swP = o.N != null ? o.N[1].pos : o.anchor;
                Vector3 swPw = swP / 6.76f;
                bool wasNeckOrHead = hitNode == 3 || hitNode == 2;
                SwingSfx.PersonHit(o, swPw, o.health <= 0f, !bullet, false, false, wasNeckOrHead);
                // The player's own blow on a crook books the deed.
                bool playerBlow = attacker == null && !worldAttacker && ByPeer == 0;
                if (o.faction == "crook" && playerBlow &&
                    (raceOf == SwingMorality.Who.Cop || raceOf == SwingMorality.Who.Bodyguard))
                {
                    if (o.health < healthBefore && !SwingJobs.Excused(o))
                    {
                        bool downedNow = o.health <= 0f;
                        SwingMorality.Harm(raceOf,
                            downedNow ? 1f : (raceOf == SwingMorality.Who.Cop ? 0.25f : 0.3f),
                            SwingMorality.Deed(raceOf, downedNow),
                            swPw, false, false,
                            SwingJobs.OwnOfficer(o));
                    }
                }
                else if (o.faction == "crook" && playerBlow && o.health <= 0f && healthBefore > 0f)
                {
                    // The player's blow that finished a crook.
                    bool armyClears = o.armyMan && SwingArmyRules.NoCredit;
                    if (!armyClears || SwingJobHands.Hired(o))
                    {
                        if (!SwingJobs.Excused(o))
                        {
                            SwingMorality.Harm(raceOf, 1f,
                                raceOf == SwingMorality.Who.Helpless ? "crook finished off" : "crook taken down",
                                swPw, false, false, false);
                        }
                    }
                    if (!armyClears)
                    {
                        SwingGoals.Count("crook", 1);
                        SwingGoals.Xp(15);
                    }
                }
                // A cop hurt by the player's own blow.
                if (o.faction == "cop" && attacker == null && !worldAttacker && o.health < healthBefore)
                {
                    var swPos = o.N != null ? o.N[1].pos : o.anchor;
                    if (ByPeer == 0)
                    {
                        SwingMorality.Harm(SwingMorality.Who.Cop,
                                        o.health <= 0f ? 1f : 0.25f,
                                        o.health <= 0f ? "officer killed" : "officer hurt",
                                        swPos / 6.76f, false, false, false);
                    }
                    if (_director == null)
                    {
                        _director = Object.FindFirstObjectByType<SwingOpponentDirector>();
                    }
                    SwingOpponentAI.AngerPoliceAtPlayer(swPos, _director != null ? _director.Opponents : null);
                }
            }
            // A man who was already dead counts as killed again, so the body still takes the push
            // below.
            killed = dead || o.health <= 0f;

            if (giveFirst)
            {
                SwingOpponentDirector.Crossed(o, killed);
            }

            brainJoint = SwingOpponent.BrainJoint(hitNode);

            // A bullet that doesn't kill a standing man but hits a far joint knocks him down.
            if (bullet && !killed && brainJoint >= 9 && o.state == "stand")
            {
                for (int q = 0; q < 16; q++)
                {
                    // Moving prev against the hit direction gives the node a velocity along it.
                    // That is force × 0.35 × lm per 1/60 step, so force 100 on lm 1 gives about
                    // 0.58 per step.
                    SwingOpponent.Node nd = o.N[q];
                    nd.prev = new Vector3(nd.prev.x - nx * force * 0.35f * nd.lm * (1f / 60f), nd.prev.y, nd.prev.z - nz * force * 0.35f * nd.lm * (1f / 60f));
                }
                o.state = "ragdoll"; o.aiMode = "down";
                o.ragT = 0f;
                o.settleT = 0f;
                o.corpseSleeping = false;
                o.attackT = 0f; o.attackHit = false; o.returning = false;
                o.cd = 0.22f;
                o.WantsRecovery = false;
                // This indexes N by hitNode, so the branch relies on a hit node in 0..15 whenever
                // brainJoint is 9 or more.
                o.Brain.Begin(o, SwingOpponent.JMap, new Vector3(nx, 0f, nz), force * 0.5f, brainJoint, true, false, o.N[hitNode].pos);
                // Right after knocking him down, the following client keeps the ragdoll for 1.1 s.
                if (SwingNet.Following) o.netOwnT = 1.1f;
                return;
            }

            // A bullet that didn't kill him only staggers him.
            if (bullet && !killed)
            {
                if (o.staggerT <= 0f)
                {
                    o.staggerX = nx * 0.85f; o.staggerZ = nz * 0.85f; o.staggerT = o.staggerDur;
                }
                o.guardT = Mathf.Max(0f, o.guardT - 0.35f);
                o.attackCool = Mathf.Max(o.attackCool, 0.12f);
                return;
            }

            if (SwingBreakable.KeepsBreaking && SwingOpponentDirector.Live != null)
            {
                SwingFleshDummy.Shove(SwingOpponentDirector.Live.MeshOf(o), nx, nz, force, up);
            }

            float fl = force, ul = up;
            // A killing bullet keeps 45% of the push and 30% of the lift, so the body drops
            // instead of flying off.
            if (killed && bullet) { fl = force * 0.45f; ul = up * 0.3f; }
            for (int q = 0; q < 16; q++)
            {
                SwingOpponent.Node nd = o.N[q];
                float lm = nd.lm;
                // Lift is capped at one mass unit per node, so heavy nodes aren't thrown up harder
                // than light ones.
                nd.prev = new Vector3(nd.prev.x - nx * fl * lm * (1f / 60f), nd.prev.y - ul * Mathf.Min(1f, lm) * (1f / 60f), nd.prev.z - nz * fl * lm * (1f / 60f));
            }
            // An out-of-range hitNode falls back to node 1 as the point of impact.
            o.Brain.Begin(o, SwingOpponent.JMap, new Vector3(nx, 0f, nz), fl, brainJoint, !killed, true, hitNode >= 0 && hitNode < 16 ? o.N[hitNode].pos : o.N[1].pos);
            // A man who just died starts a fresh corpse.
            if (killed && !dead)
            {
                o.deadAge = 0f;
                o.corpseRemoved = false;
                o.corpseFade = 1f;
                if (o.armySlot >= 0)
                {
                    SwingArmy.ManFell(o, bullet);
                }
            }
            if (killed && bullet) o.shotDead = true;
            o.state = killed ? "dead" : "ragdoll";
            o.aiMode = killed ? "dead" : "down";
            o.ragT = 0f;
            o.settleT = 0f;
            o.corpseSleeping = false;
            o.attackT = 0f; o.attackHit = false; o.returning = false;
            o.cd = killed ? 0.14f : 0.22f;
            o.WantsRecovery = false;
            if (killed) SwingCombatWeb.ClearTarget(o);
            // Ownership is only claimed when a standing man is knocked down. Hits on a body
            // already down leave it with whoever has it.
            if (SwingNet.Following && wasStanding) o.netOwnT = 1.1f;
        }

        /// <summary>Eased 0..1 progress of one node's get-up at recovery fraction t.</summary>
        public static float GetupBlend(int node, float t)
        {
            float start = GetupStart[node];
            float end = GetupEnd[node];
            // The span is floored at 0.001 so a node whose start equals its end snaps instead of
            // dividing by zero. Before its start it gives 0, after its end 1, and between them a
            // smoothstep. For node 0 at t = 0.57, k = 0.29 / 0.58 = 0.5 and the blend is 0.5.
            float k = Mathf.Clamp01((t - start) / Mathf.Max(0.001f, end - start));
            return k * k * (3f - 2f * k);
        }

        /// <summary>
        /// Starts a fallen man getting up, anchored on the ground beneath his feet and facing the player.
        /// </summary>
        public static void StartRecovery(SwingOpponent o, Vector3 playerPos)
        {
            if (o.Dead) return;
            o.state = "recover";
            o.aiMode = "recover";
            o.recoverT = 0f;
            o.recoverDur = 1.08f;
            o.aimPose = 0f;
            o.recoilT = 0f;
            o.moveSpeed = 0f;
            o.WantsRecovery = false;
            for (int j = 0; j < 16; j++)
            {
                // Every joint's lying position is saved once here. StepRecovery blends from these
                // each frame, not from the pose it moved them to last frame.
                o.recoverFrom[j] = o.N[j].pos;
            }
            Vector3 feet = o.N[0].pos;
            // The first value can be a raised floor, while anchorGround is the street below. Only
            // army men or men on floors keep the raised height.
            float axe = SwingCityBoxes.StandHeightAt(feet.x, feet.z, feet.y, out float anchorGround);
            if (!o.armyMan && !o.floors)
            {
                axe = anchorGround;
            }
            o.anchor = new Vector3(feet.x, axe, feet.z);
            if (o.armyMan && Mathf.Abs(axe - anchorGround) > 0.5f)
            {
                // The 40-line cap is shared with Fall, so the two together log at most 40 lines.
                if (_upSaid++ < 40)
                {
                    Debug.Log("[SWING] army · floors · a soldier gets up on the floor he fell on, at " + (axe / 6.76f).ToString("0.00")
                              + " m (the street's height here is " + (anchorGround / 6.76f).ToString("0.00") + " m)");
                }
            }
            Vector3 toward = playerPos - o.anchor;
            float denominator = Mathf.Sqrt(toward.x * toward.x + toward.z * toward.z);
            // If the player is straight overhead, dividing by 1 leaves forward close to zero
            // instead of NaN.
            if (denominator < 0.0001f) denominator = 1f;
            o.forward = new Vector3(toward.x / denominator, 0f, toward.z / denominator);
        }

        /// <summary>
        /// A standing man walks off the edge of the floor he is on and falls over it as a ragdoll.
        /// </summary>
        public static void Fall(SwingOpponent o, float vx, float vz)
        {
            if (o == null || o.Dead || o.state != "stand") return;
            if (_upSaid++ < 40)
            {
                Debug.Log("[SWING] army · floors · a " + (o.armyMan ? "soldier" : o.faction) + " walks off the floor at "
                          + (o.anchor.y / 6.76f).ToString("0.00") + " m and goes over it");
            }
            for (int j = 0; j < 16; j++)
            {
                SwingOpponent.Node nd = o.N[j];
                // prev is taken from pos, not from the old prev. This wipes any earlier motion and
                // leaves exactly the walking velocity, v per 1/60 step.
                nd.prev = new Vector3(nd.pos.x - vx * (1f / 60f), nd.pos.y, nd.pos.z - vz * (1f / 60f));
            }
            float len = Mathf.Sqrt(vx * vx + vz * vz);
            // Standing still falls back to his current facing for the direction of the fall.
            Vector3 dir = len > 0.001f
                ? new Vector3(vx / len, 0f, vz / len)
                : new Vector3(o.forward.x, 0f, o.forward.z);
            // A fixed push of 8 with no hit joint (-1) makes an even tumble instead of a reaction
            // to a blow.
            o.Brain.Begin(o, SwingOpponent.JMap, dir, 8f, -1, true, true, o.N[1].pos);
            o.state = "ragdoll";
            o.aiMode = "down";
            o.ragT = 0f;
            o.settleT = 0f;
            o.corpseSleeping = false;
            o.attackT = 0f; o.attackHit = false; o.returning = false;
            o.cd = 0.22f;
            o.WantsRecovery = false;
        }

        /// <summary>
        /// One frame of a man getting back up: each node blends from where he lay to his standing pose
        /// over its own window of the recovery time.
        /// </summary>
        public static void StepRecovery(SwingOpponent o, float dt)
        {
            o.recoverT = o.recoverT + dt;
            // recoverDur is floored at 0.01, and t is capped at 1 so every node ends exactly on
            // its standing target.
            float t = Mathf.Min(1f, o.recoverT / Mathf.Max(0.01f, o.recoverDur));
            o.moveSpeed = 0f;
            for (int j = 0; j < 16; j++)
            {
                Vector3 tgt = SwingOpponentPose.Target(o, j, 0f, 0f, 0f);
                float blend = GetupBlend(j, t);
                SwingOpponent.Node n = o.N[j];
                n.pos = Vector3.Lerp(o.recoverFrom[j], tgt, blend);
                // Setting prev to pos leaves no leftover velocity, so the body doesn't jump when
                // physics takes over.
                n.prev = n.pos;
                n.rest = tgt;
            }
            // Finishing at t = 1 hands him back to the standing pose after the last blend frame.
            if (t >= 1f) FinishRecovery(o);
        }

        public static void FinishRecovery(SwingOpponent o)
        {
            SwingOpponentPose.PrepareStanding(o, "idle");
            // Random.value lies in 0..1, so he waits 0.8 to 1.8 s before his first attack.
            o.attackCool = 0.8f + Random.value;
        }
    }
}
