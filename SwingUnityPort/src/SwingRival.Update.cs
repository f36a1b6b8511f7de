using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// The rival: walks up on the player, trades blows with him, goes limp when beaten and comes back after a while.
    public sealed partial class SwingRival : MonoBehaviour
    {
        /// A Standard-shader material from hex colours.
        static Material Mat(string name, int colorHex, float roughness, float metalness, int emissionHex, float emissionIntensity)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = Hex(colorHex) };
            m.SetFloat("_Glossiness", 1f - roughness);
            m.SetFloat("_Metallic", metalness);
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", Hex(emissionHex) * emissionIntensity);
            }
            return m;
        }

        static Color Hex(int rgb) =>
            new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);

        /// The one rival in play, for the static lookups.
        void OnEnable() => _live = this;
        void OnDisable() { if (_live == this) _live = null; }

        /// True while he is in play: enabled, fielded, no cutscene running, not taken away, and his body in the scene.
        public bool Takes => isActiveAndEnabled && Fielded && !SwingCutscene.Playing
            && _devouredT <= 0f && _root != null && _root.gameObject.activeInHierarchy;

        /// His skin, wrapped on his rig the first time he has one. Null until his mesh has been built.
        public SwingEnemyMesh Flesh
        {
            get
            {
                // The skin is built lazily, once the rig exists, and then cached.
                if (_flesh == null && _rig != null && _rig.RigBuilt)
                    _flesh = SwingEnemyMesh.Wrap(_rig.transform, _rig);
                return _flesh;
            }
        }

        /// A bullet hole in his skin, while gore is on and he is in play. A wound that ruins him costs him health (Ruined).
        public void Wound(Vector3 at, Vector3 dir, float holeScale, bool crossfire = false)
        {
            if (!SwingBreakable.GoreOn || !Takes) return;
            var skin = Flesh;
            if (skin == null) return;
            // A zero-length direction would give a NaN normal; forward is used instead.
            Vector3 nx = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            if (crossfire) SwingFleshDummy.Crossfire(skin, at, nx, holeScale, Cloth, Ruined, null);
            else SwingFleshDummy.Shot(skin, at, nx, holeScale, Cloth, Ruined, null, default);
        }

        /// A round fired through him while he is down. Refused while he is up. When the round goes in and he is not yet
        /// defeated, it also lands as a hit with the given damage.
        public bool RoundWhileDown(Vector3 from, Vector3 to, float hole, float force, float damage, bool crossfire, out Vector3 at)
        {
            at = to;
            if (!Takes || !Down) return false;
            var skin = Flesh;
            if (skin == null) return false;
            // The callback resets the quiet-removal timer whenever a round goes into him, so a
            // body still being shot is not taken.
            if (!SwingFleshDummy.RoundIntoDown(skin, Cloth, _rag, null, from, to, hole, Ruined, null,
                    () => _downFor = 0f, crossfire, out at))
                return false;
            if (!Defeated)
            {
                // The knock is flattened to the ground plane, so a round from above pushes him
                // sideways, not down.
                Vector3 dir = to - from; dir.y = 0f;
                dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                TakeHit(dir.x, dir.z, force, 0f, 0.03f, damage, !crossfire);
            }
            return true;
        }

        /// The rig's flesh has been ruined: it costs him health, and at zero he goes down.
        void Ruined()
        {
            SwingCombatWeb.ClearTarget(this);
            // The target is cleared even when he is already defeated. Only the health cost is
            // skipped.
            if (Defeated) return;
            health = Mathf.Max(0f, health - VillainCost(6f));
            TowerKeep();
            if (health > 0f) return;
            health = 0f;
            Defeated = true;
            // With no blow to use, he falls backward from his facing.
            if (mode != "ragdoll") GoRagdoll(-Mathf.Sin(facing), -Mathf.Cos(facing), 96f, 3f, null);
        }

        /// Put him under from the strike that took the pool down.
        void Beaten(float nx, float nz)
        {
            TowerKeep();
            // This does nothing unless the pool is empty and he is not yet defeated, so it can be
            // called after every blow.
            if (health > 0f || Defeated) return;
            Defeated = true;
            if (mode != "ragdoll") GoRagdoll(nx, nz, 96f, 3f, null);
        }

        /// The ground within a few units above a point on the limp body - whatever it is lying on.
        static float LimpGround(Vector3 pel) => SwingCityBoxes.GroundHeightAt(pel.x, pel.z, pel.y + 4f);


        /// A weapon's damage on the rival's pool: 100 costs him 3.
        public static float BulletDamageOnRivalScale(float weaponDamage) =>
            Mathf.Max(0f, weaponDamage) / 100f * 6f / 2f;

        /// The damage a blow of this force costs: nothing below 96.
        static float ForceDamage(float force) => force >= 96f ? force * 0.012f : 0f;

        public static SwingRival Live => _live;

        public SwingProceduralRig Rig => _rig;
        public bool Devouring => _devouredT > 0f;

        public void Devoured()
        {
            VillainAway("the shark", now: true);
            SwingCombatWeb.ClearTarget(this);
            _devouredT = 20f;
            _respawnNear = true;
            // Stopping a taking here keeps StepTaken from calling Devoured a second time.
            _takenT = 0f;          // clears any taking in progress
            ClearCorpse(now: false);
            mode = "approach";
            vel = Vector3.zero;
            hitT = punchT = staggerT = 0f;
            if (_root != null) _root.gameObject.SetActive(false);
        }

        void BackAtArena()
        {
            health = VillainMax;
            Defeated = false;
            VillainFresh();
            mode = "approach";
            ragdollT = getupT = ragdollFall = 0f;
            aiCool = 0.5f;
            cd = 0f;
            pos = ArenaFeet();
            vel = Vector3.zero;
            _crossedUntil = 0f;
            SwingFleshDummy.Clear(_root);
            // His body comes back active only while he is fielded.
            _root.gameObject.SetActive(Fielded);
            _downFor = 0f;
            _deadFor = 0f;
            _takenT = 0f;
        }

        /// True when nobody can see where he stands: hidden from view, no camera, or scenery between the camera and him.
        bool OutOfHisSight()
        {
            var chr = pos + Vector3.up * 8f;
            if (SwingBystanders.HiddenFromView(chr)) return true;
            var cam = Camera.main;
            if (cam == null) return true;                                               // no view: nobody sees him
            var cp = cam.transform.position;
            // pos is in scaled rig units. Dividing by U brings the chest point into the world
            // units the camera and raycast use.
            Vector3 lineToPlayer = chr / U - cp;
            // The line is cut short by 0.6 so his own surroundings at the far end do not count as
            // blocking.
            float sightDist = lineToPlayer.magnitude - 0.6f;
            if (sightDist < 0.5f) return false;                                        // crowded the camera: treat as seen
            // The mask leaves out layers 2 and 5.
            int shits = UnityEngine.Physics.RaycastNonAlloc(cp, lineToPlayer.normalized, _sightHits, sightDist, ~(1 << 2 | 1 << 5), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < shits; i++)
            {
                var c = _sightHits[i].collider;
                // Hits without a collider, bodies with rigidbodies (props, people, cars) and parts
                // of this object never block the view.
                if (c == null || c.attachedRigidbody != null || c.transform.IsChildOf(transform)) continue;
                if (_root != null && c.transform.IsChildOf(_root)) continue;                                // his own rig does not block sight
                return true;                                                                                // scenery caught the line
            }
            return false;
        }

        /// Starts taking his body in the light.
        void StartTaken()
        {
            // A small value above zero marks the taking as started, so Update steps it instead of
            // restarting the timers.
            _takenT = 0.0001f;
            TakenWhere(out _takenAt, out _takenSize);
            Debug.Log("[SWING] rival · his body taken in his light (60 s down, still in his sight)" + (CorpseLies ? ": his giant's, as it fell" : ""));
            SwingSfx.Scene("whoosh", _takenAt, 0.8f, 20f, 22000f);
        }

        /// Ticks the taking: the flare rises for 0.35 s, then his body is switched off and the flare fades; at 0.75 s he is
        /// taken away. True once it is done.
        bool StepTaken(float dt)
        {
            _takenT += dt;
            const float FallAt = 0.35f;
            float u = _takenT;
            Vector3 at = _takenAt;
            // The flare rises linearly to full at 0.35 s, then fades over FadeFor. It reaches zero
            // by 0.75 s only if FadeFor is 0.4 or less.
            TakenFlare(at, u < 0.35f ? u / 0.35f : Mathf.Clamp01(1f - (u - 0.35f) / FadeFor), _takenSize);
            // His body is switched off only once, at the peak of the flare.
            if (u >= FallAt && _root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
            if (u >= FallAt) TakenAtHeight();
            if (_takenT < 0.75f) return false;
            TakenFlare(at, 0f, _takenSize);
            _downFor = 0f;
            _deadFor = 0f;
            _takenT = 0f;
            // When the taking ends it goes through the same path as being devoured, so he comes
            // back the same way.
            Devoured();
            return true;
        }

        /// Brings him back somewhere near the player, out of sight; at the arena when no such spot is found.
        void BackNearHim()
        {
            _respawnNear = false;
            Vector3 far;
            if (!NearHim(out far)) { BackAtArena(); return; }
            // BackAtArena resets his whole state first, and then the position is moved to the
            // chosen spot.
            BackAtArena();
            // NearHim works in world units; pos is stored scaled by U.
            pos = far * U;
            Debug.Log("[SWING] rival · back, whole, " + Mathf.RoundToInt(Vector3.Distance(far, _playerT.position)) + " m off him, out of his sight");
        }
        bool NearHim(out Vector3 at)
        {
            at = Vector3.zero;
            if (_playerT == null) return false;
            var p = _playerT.position;
            // Up to 48 random tries; if none fits, the caller falls back to the arena.
            for (int i = 0; i < 48; i++)
            {
                float a = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float d = UnityEngine.Random.Range(150f, 300f);   // 150-300 m off the player
                var p2 = p + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * d;
                if (!SwingOcean.IsLand(p2.x * U, p2.z * U) || SwingCentralPark.IsInPond(p2.x * U, p2.z * U)) continue;   // on land, out of the pond
                // The ground probe starts 200 above the player, so a rooftop over the spot wins
                // over the street below.
                p2.y = SwingCityBoxes.GroundHeightAt(p2.x * U, p2.z * U, (p.y + 200f) * U) / U;   // on the roof over the spot, if any
                // not indoors and not in view
                if (SwingApexZones.Of(p2, false) == SwingApexZones.Zone.Indoors || SwingJobUnseen.Seen(new Bounds(p2 + Vector3.up * 1.1f, new Vector3(1.2f, 2.2f, 1.2f)), null)) continue;
                at = p2;
                return true;
            }
            return false;
        }

        static Vector3 ArenaFeet()
        {
            var f = new Vector3(SwingOpponentDirector.ArenaX + 120f, 0f, SwingOpponentDirector.ArenaZ);
            f.y = SwingCityBoxes.GroundHeightAt(f.x, f.z, f.y + SwingFar);
            return f;
        }

        /// Why he stays out of the fight right now, or null. away: whether the reason sends him off altogether.
        string Aside(out bool away)
        {
            away = true;
            // While _tw is set, nothing holds him aside.
            if (_tw != null) { away = false; return null; }
            if (SwingJobs.Running) return "the job (" + SwingJobs.Now + ")";
            if (SwingMarker.InMission) return "a mission";
            if (SwingOwnsY.Rings) return "a mission's ring";
            if (SwingCutscene.Playing || SwingTitleCard.Up) return "a film";
            // Jobs, missions, rings and films send him away entirely. A surrender only makes him
            // stand off.
            away = false;
            if (SwingSurrender.Busy) return "his hands up";
            return null;
        }

        /// Struck: he is hostile for 40 s after the last blow.
        void Crossed()
        {
            // The log line fires only when a new grudge starts, not on every blow that extends it.
            bool was = Time.time < _crossedUntil;
            _crossedUntil = Time.time + 40f;
            if (!was && SwingSides.His == SwingSides.Side.Shark)
                Debug.Log("[SWING] rival · his own man struck him: he fights him back, " + 40f.ToString("0") + " s after the last blow");
        }

        void StandAside(float dt, float dx, float dz, float dist, bool away)
        {
            punchT = 0f; punchStage = 0; punchHit = false;
            if (mode == "combo" || mode == "backoff") mode = "approach";
            hitT = Mathf.Max(0f, hitT - dt);
            aiCool = Mathf.Max(0f, aiCool - dt);
            comboCool = Mathf.Max(0f, comboCool - dt);
            // Once walking off, he keeps going until 42 away. He starts only inside KeepOff, which
            // gives hysteresis so he does not flicker at the edge.
            _walkingOff = away || dist < (_walkingOff ? 42f : KeepOff);
            if (_walkingOff && grounded && hitT <= 0f)                       // give ground at a walk, back to standoff distance
            {
                vel.x -= dx / dist * WalkOffSpeed * dt * 5f;
                vel.z -= dz / dist * WalkOffSpeed * dt * 5f;
                float off = Mathf.Sqrt(vel.x * vel.x + vel.z * vel.z);
                if (off > WalkOffSpeed) { vel.x *= WalkOffSpeed / off; vel.z *= WalkOffSpeed / off; }
            }
            // He only vanishes when his spot is unseen, so the player never sees him pop out of
            // existence.
            if (away && !SwingJobUnseen.Seen(pos / U))                 // out of sight: he leaves until the reason is over
            {
                _away = true;
                _walkingOff = false;
                SwingCombatWeb.ClearTarget(this);
                mode = "approach";
                vel = Vector3.zero;
                hitT = punchT = staggerT = 0f;
                _root.gameObject.SetActive(false);
                Debug.Log("[SWING] rival · out of his sight: away while " + _asideWhy + " is on");
            }
        }


        void Update()
        {
            if (_playerT == null || _root == null) return;
            // While devoured, nothing else runs. When the timer ends with the rival switched off,
            // it waits in 0.01 s steps until he is enabled again.
            if (_devouredT > 0f)
            {
                _devouredT -= Time.deltaTime;
                if (_devouredT > 0f) return;
                if (!rivalEnabled) { _devouredT = 0.01f; return; }
                if (_respawnNear) BackNearHim(); else BackAtArena();
            }
            // Down: after 40 s out of everyone's sight he is taken away; after 60 s his body is taken in the light.
            if (Defeated && Fielded)
            {
                _downFor += Time.deltaTime;
                _deadFor += Time.deltaTime;
                // The down timers keep counting during a taking but are not checked until it
                // finishes.
                if (_takenT > 0f)                                   // the taking runs; the timers wait for it
                {
                    if (StepTaken(Time.deltaTime)) return;
                }
                else
                {
                    // Quiet removal after 40 s needs nobody watching and no giant's corpse lying
                    // there.
                    if (_downFor > 40f && !CorpseLies && OutOfHisSight())
                    {
                        _downFor = 0f; _deadFor = 0f;
                        Devoured();
                        return;
                    }
                    if (_deadFor > 60f) StartTaken();
                }
            }
            else { _downFor = 0f; _deadFor = 0f; _takenT = 0f; }
            bool fielded = Fielded;
            // Switching fielded is handled once per change, not every frame.
            if (fielded != _rivalEnabledApplied)
            {
                _rivalEnabledApplied = fielded;
                if (!fielded)
                {
                    VillainAway("switched off", now: true);
                    SwingCombatWeb.ClearTarget(this);
                    mode = "approach"; hitT = punchT = staggerT = 0f; vel = Vector3.zero;
                }
                _root.gameObject.SetActive(fielded && !_away);
            }
            if (!fielded) return;                                               // switched off: he is not in the game at all

            string why; bool away;
            why = Aside(out away);
            if (why != _asideWhy)
            {
                Debug.Log(why != null ? "[SWING] rival · doesn't come for him: " + why
                                      : "[SWING] rival · comes for him again (" + _asideWhy + " over)");
                _asideWhy = why;
            }
            if (why == null || Down) _walkingOff = false;
            if (_away)
            {
                // He returns at the arena only when the reason is over and the arena is out of
                // sight.
                if (away || SwingJobUnseen.Seen(ArenaFeet() / U)) return;
                _away = false;
                BackAtArena();
            }

            // The step is capped at 0.033 s so a long frame cannot throw him through walls or
            // through the player.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            Vector3 player = _playerT.position * U;

            if (!VillainShown(dt, why)) return;

            bool moves = VillainMoves(dt, why);
            if (!moves) Physics(dt);
            cd = Mathf.Max(0f, cd - dt);
            if (staggerT > 0f)
            {
                staggerT = Mathf.Max(0f, staggerT - dt);
                if (!moves) { vel.x += staggerX * 4.0f * dt; vel.z += staggerZ * 4.0f * dt; }
            }
            if (!moves) Separate(player);
            // While walking off he faces the point mirrored away from the player, so he looks
            // where he is going.
            FacePlayer(dt, _walkingOff ? 2f * pos - player : VillainFaces(player));

            if (mode == "ragdoll") { StepRagdoll(dt); Present(dt); return; }
            if (mode == "getup")
            {
                ragdollFall = Mathf.Max(0f, ragdollFall - dt / FadeFor);
                getupT = Mathf.Max(0f, getupT - dt);
                if (getupT <= 0f) { mode = "approach"; aiCool = FadeFor; ragdollFall = 0f; }
                Present(dt);
                return;
            }

            Vector3 toPlayer = player - pos;
            float dist = Mathf.Sqrt(toPlayer.x * toPlayer.x + toPlayer.z * toPlayer.z);
            // Standing exactly on the player would divide by zero; 1 keeps the direction maths
            // finite.
            if (dist < 0.0001f) dist = 1f;
            float dx = toPlayer.x, dz = toPlayer.z;

            TakePlayerStrikes(player, dx, dz, dist);

            if (why != null)                                                    // something else has the stage: he stands aside
            {
                StandAside(dt, dx, dz, dist, away);
            } else if (mode == "ragdoll")
            {
                // knocked down by the strikes above: only presented this frame
            } else if (VillainBrawls(moves)) { LandOwnPunch(player, dist); StepAI(dt, dx, dz, dist); }
            else VillainBetween(dt);                                            // not in a fight
            Present(dt);
        }

        void Physics(float dt)
        {
            // Gravity of 155 is in scaled units per second squared.
            vel.y -= 155f * dt;
            pos += vel * dt;
            PushOut(ref pos, ref vel);
            if (mode != "ragdoll") SwingCarHulls.KeepOut(ref pos, 2.028f);
            float gy = SwingCityBoxes.GroundHeightAt(pos.x, pos.z, pos.y + 2.5f);
            if (pos.y <= gy) { pos.y = gy; vel.y = 0f; grounded = true; } else grounded = false;
            if (grounded)
            {
                // Friction is raised to the power dt so the slowdown is the same at any frame
                // rate.
                float f = Mathf.Pow(MostOfHim, dt);
                vel.x *= f; vel.z *= f;
            }
        }

        /// Pushes a position out of every city box it is below the top of, along the shorter side. True when any box
        /// moved it.
        public static bool PushOut(ref Vector3 pos, ref Vector3 vel)
        {
            bool any = false;
            foreach (var box in SwingCityBoxes.Boxes)
            {
                // Only boxes whose top is above him push him out; standing on a roof, he is left
                // alone.
                if (pos.y >= box.top) continue;
                // Boxes are grown by 1.4 on each side as his body's radius.
                float minX = box.MinX - 1.4f, maxX = box.MaxX + 1.4f;
                float minZ = box.MinZ - 1.4f, maxZ = box.MaxZ + 1.4f;
                if (pos.x <= minX || pos.x >= maxX || pos.z <= minZ || pos.z >= maxZ) continue;
                float l = pos.x - minX, r = maxX - pos.x, n = pos.z - minZ, f = maxZ - pos.z;
                // He leaves a box by the nearer side: along x when an x face is closer, else along
                // z.
                if (Mathf.Min(l, r) < Mathf.Min(n, f))
                {
                    pos.x = l < r ? minX : maxX;
                    // The speed into the wall is stopped, and the speed along it is damped to 85%.
                    vel.x = 0f; vel.z *= 0.85f;
                }
                else
                {
                    pos.z = n < f ? minZ : maxZ;
                    vel.z = 0f; vel.x *= 0.85f;
                }
                any = true;
            }
            return any;
        }

        /// Pushes both apart when their bodies overlap horizontally. The player's half is added straight to its
        /// position and only the velocity INTO him is cancelled.
        void Separate(Vector3 p)
        {
            float sdx = pos.x - p.x, sdz = pos.z - p.z;
            float d2 = sdx * sdx + sdz * sdz;
            float rows = Mathf.Abs(pos.y + 3.875f - (p.y + 6f));
            // Nothing is pushed when they are 4.6 or more apart, when they stand on the same point
            // (no direction to push along), or when their torso heights are 9 or more apart.
            if (d2 >= 4.6f * 4.6f || d2 <= 1e-6f || rows >= 9f) return;   // not overlapping, on top of each other, or at another height
            float d = Mathf.Sqrt(d2);
            // The push scales the offset so the two end 4.6 apart: at d = 2.3 it is (4.6 - 2.3) /
            // 2.3 = 1, so each side moves its share of the whole 2.3 gap.
            float push = (4.6f - d) / d;
            pos.x += sdx * push * 0.72f;     // the villain takes 72% of the push
            pos.z += sdz * push * 0.72f;
            if (_playerT)
            {
                Vector3 pp = _playerT.position * U;
                pp.x -= sdx * push * 0.28f; pp.z -= sdz * push * 0.28f;
                // Move the player by his 28% share in the scaled space, then store it back in
                // world units.
                _playerT.position = pp / U;
            }
            float nx = sdx / d, nz = sdz / d;
            if (_playerRb)
            {
                var pv = _playerRb.linearVelocity * U;
                float tp = pv.x * nx + pv.z * nz;
                // Only the player's velocity heading toward the rival is cancelled; moving away or
                // sideways is left alone.
                if (tp > 0f) { pv.x -= nx * tp; pv.z -= nz * tp; _playerRb.linearVelocity = pv / U; }
            }
            float tv = vel.x * nx + vel.z * nz;
            // For the rival the sign flips: tv below zero means he is moving toward the player, so
            // only that part is removed.
            if (tv < 0f) { vel.x -= nx * tv; vel.z -= nz * tv; }
        }

        void FacePlayer(float dt, Vector3 playerPos)
        {
            float dx = playerPos.x - pos.x, dz = playerPos.z - pos.z;
            // Within 0.2 of the target there is no stable heading, so he keeps his facing.
            if (dx * dx + dz * dz <= 0.04f) return;
            float target = Mathf.Atan2(dx, dz);
            float delta = Mathf.DeltaAngle(facing * Mathf.Rad2Deg, target * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            // He turns more slowly while getting up. The fraction is capped at 1 so a long frame
            // never overshoots.
            facing += delta * Mathf.Min(1f, dt * (mode == "getup" ? 1.5f : 6f));
        }

        // ---------- the hit, both ways ----------

        /// The player's own lever and kick, timed against this rival's body. Frame-sampled, checked once per stage.
        /// A strike at another height misses entirely.
        void TakePlayerStrikes(Vector3 p, float dx, float dz, float dist)
        {
            if (_playerAttack == null) return;
            // A new player swing resets the stage mark, so each stage of each combo can land once.
            if (!_playerAttack.Active) _struckStage = -1;
            float pa = _playerAttack.Progress;
            bool leverHit   = _playerAttack.Active && _playerAttack.ComboKind == SwingCombat.Kind.Punch     && pa >= 0.18f && pa < 0.82f;
            bool crescentHit = _playerAttack.Active && _playerAttack.ComboKind == SwingCombat.Kind.Kick      && pa >= 0.30f && pa < 0.74f;
            int stage = Mathf.Clamp(_playerAttack.Stage, 0, 2);
            float torsoY = pos.y + RigTorsoY;
            float heightGap = Mathf.Abs(p.y + 6f - torsoY);
            // The lever hits within 8.5 and 5 of height. The kick reaches a little further and
            // higher.
            if (leverHit && stage != _struckStage && dist < 8.5f && heightGap < 5f)
            {
                _struckStage = stage;
                Crossed();
                SwingSfx.Strike(false, stage >= 2, ChestPos / U);
                SwingRumble.Strike(stage >= 2);
                // Stage force goes 1.0, 1.4, 1.9. Only the third stage can floor him, with force
                // 74 + 22 × 1.9 = 115.8.
                float force = stage == 0 ? 1.0f : stage == 1 ? 1.4f : 1.9f;
                health -= VillainCost(force);
                hitT = 0.6f + stage * 0.1f;
                vel.x -= dx / dist * 22f * force;
                vel.z -= dz / dist * 22f * force;
                vel.y = 6f * force;
                grounded = false;
                if (stage >= 2 && VillainFloors(74f + force * 22f)) GoRagdoll(-dx / dist, -dz / dist, 74f + force * 22f, 1.4f);
                else mode = "backoff";
                // Beaten runs after the knockback, so a finishing blow floors him along the same
                // direction.
                Beaten(-dx / dist, -dz / dist);
                if (_playerCombat) _playerCombat.AddShake(stage == 0 ? FadeFor : stage == 1 ? 0.6f : 0.95f);
            }
            else if (crescentHit && stage != _struckStage && dist < 9.5f && heightGap < 6f)
            {
                _struckStage = stage;
                Crossed();
                SwingSfx.Strike(true, stage >= 2, ChestPos / U);
                SwingRumble.Strike(true);
                health -= VillainCost(1.2f);
                hitT = 0.55f;
                vel.x -= dx / dist * 18f;
                vel.z -= dz / dist * 18f;
                vel.y = 5f;
                grounded = false;
                if (VillainFloors(96f)) GoRagdoll(-dx / dist, -dz / dist, 96f, 1.3f); else mode = "backoff";
                Beaten(-dx / dist, -dz / dist);
                if (_playerCombat) _playerCombat.AddShake(0.5f);
            }
        }

        /// His own punch: lands once per stage, late in its swing, in reach and at the player's height.
        void LandOwnPunch(Vector3 p, float dist)
        {
            if (punchT <= 0f || punchHit) return;
            // The punch lands only in the late part of its 0.55 s swing. punchT is divided by 0.55
            // to get how far through it is.
            if (punchT / 0.55f <= FadeFor) return;
            if (dist >= 8.5f) return;                              // out of reach
            if (Mathf.Abs(p.y + 6f - (pos.y + RigTorsoY)) >= 5f) return;   // at another height: it misses
            punchHit = true;
            float dx = p.x - pos.x, dz = p.z - pos.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d < 0.0001f) d = 1f;
            bool haymaker = punchStage >= 1;
            SwingSfx.Strike(false, haymaker, new Vector3(p.x, p.y + 6f, p.z) / U);
            _playerCombat?.TakeRivalBlow(dx / d, dz / d, haymaker);
        }

        /// His fight: approach, a combo of up to three punches, then back off.
        void StepAI(float dt, float dx, float dz, float dist)
        {
            hitT = Mathf.Max(0f, hitT - dt);
            aiCool = Mathf.Max(0f, aiCool - dt);
            comboCool = Mathf.Max(0f, comboCool - dt);
            if (punchT > 0f)
            {
                punchT += dt;
                if (punchT > 0.55f)
                {
                    // The combo chains to the next punch only within 9 and off cooldown. At most
                    // three punches, stages 0 to 2.
                    if (punchStage < 2 && dist < 9f && comboCool <= 0f)
                    {
                        punchStage++;
                        punchT = 0.01f;
                        punchHit = false;
                    }
                    else
                    {
                        punchT = 0f; punchStage = 0;
                        // The pause between combos is random, from 0.9 to 1.5 s.
                        comboCool = (0.9f + UnityEngine.Random.value * 0.6f);
                        mode = "backoff";
                        aiCool = 0.5f;
                    }
                }
            }
            else if (hitT > 0f) mode = "backoff";
            else if (mode == "backoff")
            {
                // He backs off along his own facing turned sideways, not straight away from the
                // player.
                float fx = Mathf.Cos(facing), fz = -Mathf.Sin(facing);
                vel.x += fx * 8f * dt;
                vel.z += fz * 8f * dt;
                if (aiCool <= 0f) mode = "approach";
            }
            else if (mode == "approach")
            {
                if (dist > 6.5f)
                {
                    // He runs faster from beyond 18 than in closing steps. Both speeds grow with
                    // skill and are scaled by sedation.
                    float spd = (dist > 18f ? 44f + villainSkill * 20f : 28f + villainSkill * 12f) * SwingSedation.Pace(this);
                    vel.x += dx / dist * spd * dt * 5f;
                    vel.z += dz / dist * spd * dt * 5f;
                    float s = Mathf.Sqrt(vel.x * vel.x + vel.z * vel.z);
                    if (s > spd) { vel.x *= spd / s; vel.z *= spd / s; }
                }
                else if (comboCool <= 0f)
                {
                    mode = "combo";
                    aiCool = 0.2f;
                }
            }
            else if (mode == "combo" && aiCool <= 0f && punchT <= 0f)
            {
                punchT = 0.01f;
                punchStage = 0;
                punchHit = false;
            }
        }

        /// A hit landed on this rival (a haymaker knocking him backward, an exploding projectile, a launching car):
        /// health falls the distance the force says it should; a hit strong enough sends him into the ragdoll on
        /// the spot, and a hit that finishes him puts him on the floor where he fell.
        public void TakeHit(float nx, float nz, float force, float up, float hitCooldown = 0.25f, float? damage = null, bool his = true)
        {
            // The cooldown is checked first, so a blow during the cooldown has no effect at all,
            // not even sound.
            if (cd > 0f) return;
            if (!Takes) return;              // out of play: nothing touches him
            if (his) Crossed();
            SwingSfx.PersonHit(this, (pos + Vector3.up * 9f) / U);
            float mag = Mathf.Sqrt(nx * nx + nz * nz);
            if (mag < 0.0001f) mag = 1f;
            nx /= mag; nz /= mag;
            // Already limp: only the push and a longer ragdoll apply, and the cooldown is capped
            // at 0.18. A limp body takes no damage here.
            if (mode == "ragdoll")
            {
                vel.x += nx * force * 0.22f;
                vel.z += nz * force * 0.22f;
                vel.y = Mathf.Max(vel.y, up * 0.2f);
                ragdollT = Mathf.Max(ragdollT, 0.7f);
                cd = Mathf.Min(0.18f, hitCooldown);
                return;
            }
            grounded = false;
            hitT = Mathf.Max(hitT, LeaveUp + force * 0.005f);
            // He falls only from a force of 80 or more, and only if VillainFloors also agrees.
            if (force >= 80f && VillainFloors(force))
            {
                vel = Vector3.zero;                 // he goes under where he was standing
                GoRagdoll(nx, nz, force, 1.6f, up);
            }
            else
            {
                vel.x += nx * force * 0.22f;
                vel.z += nz * force * 0.22f;
                vel.y = Mathf.Max(vel.y, up * 0.2f);
                mode = "backoff";
                aiCool = hitT;
            }
            cd = hitCooldown;
            // Bullets pass their weapon damage, converted at 100 to 3. Blows cost force × 0.012
            // only from 96 up, so 100 force costs 1.2.
            float dmg = damage.HasValue ? BulletDamageOnRivalScale(damage.Value) : ForceDamage(force);
            health = Mathf.Max(0f, health - VillainCost(dmg));
            TowerKeep();
            if (health <= 0f && !Defeated)
            {
                Defeated = true;
                // A finishing blow floors him with at least force 96.
                if (mode != "ragdoll") GoRagdoll(nx, nz, Mathf.Max(force, 96f), 3f, up);
            }
        }

        /// A struck shot or blast on him: lands as a hit (a lethal one costs at least a full 100-damage round), throws the
        /// limp body on if he was already down, and with gore on opens a wound where it struck.
        /// Returns true when the shot connected.
        public bool Struck(float nx, float nz, float force, float up, bool lethal, Vector3 at, float wound = 0f)
        {
            if (!Takes) return false;
            float? to = null;
            // A lethal hit is turned into weapon-damage units. ForceDamage is divided by the cost
            // of 1 weapon damage, and the result is never less than a full 100-damage round.
            if (lethal) to = Mathf.Max(100f, ForceDamage(force) / BulletDamageOnRivalScale(1f));
            bool wasDown = mode == "ragdoll";
            // The hit cooldown is cleared, so a struck shot or blast always lands even right after
            // another hit.
            cd = 0f;
            TakeHit(nx, nz, force, up, 0.25f, to, true);
            // He was already limp before the hit, so the rig is thrown on too. Otherwise only his
            // simple body would move.
            if (wasDown && _rig != null && _rig.RigBuilt)
                _rag.Launch(Vector3.zero, nx, nz, force, up);
            if (lethal && wound > 0f && SwingBreakable.GoreOn)
            {
                float mag = Mathf.Sqrt(nx * nx + nz * nz);
                Vector3 dir = mag > 0.0001f ? new Vector3(nx / mag, 0f, nz / mag) : Vector3.forward;
                SwingBreakable.BloodSpray(at, (dir + Vector3.up * 0.6f).normalized, SwingFrom);
                Wound(at, dir, wound, false);
            }
            return true;
        }

        /// A blast ring on the live rival: the force falls off from the middle to the rim and with how much of him the blast
        /// sees. Returns 1 when he was struck, else 0.
        public static int Ring(Vector3 centre, float radius, float forceRim, float forceMid, float upRim, float upMid, float lethalPast = 2f, bool downToo = false)
        {
            var r = _live;
            if (r == null || radius <= 0f || !r.Takes || (r.Down && !downToo)) return 0;
            Vector3 at = r.Down ? r.ChestPos / U : r.pos / U;
            float dx = at.x - centre.x, dz = at.z - centre.z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            if (dist > radius || Mathf.Abs(at.y - centre.y) > Mathf.Max(radius, 2.5f)) return 0;
            // A blast at his exact spot has no direction, so inv is 0 and the push is zero
            // sideways.
            float inv = dist > 0.001f ? 1f / dist : 0f;
            // near runs from 1 at the centre to 0 at the rim. For example, dist 3 at radius 12
            // gives 0.75 before it is scaled by how much of him the blast can see.
            float near = 1f - dist / radius;
            float seen = SwingBlastSight.On
                ? (r.Down ? SwingBlastSight.Lying(r.ChestPos / U, 1.7f, null) : SwingBlastSight.Standing(r.pos / U, 1.8f, null))
                : 1f;
            // Under 5% of him in view: the blast is treated as missing him altogether.
            if (seen < 0.05f) return 0;
            near *= seen;
            // near is never above 1 here, so the default lethalPast of 2 is never lethal. The
            // caller must pass a lower value for a blast to wound.
            bool lethal = near > lethalPast;
            // A partly hidden body still takes at least FadeFor of the force, and the factor is
            // capped at 1.
            float k = Mathf.Min(1f, FadeFor + seen);
            if (!r.Struck(dx * inv, dz * inv, Mathf.Lerp(forceRim, forceMid, near) * k, Mathf.Lerp(upRim, upMid, near) * k,
                    lethal, r.ChestPos / U, lethal ? 1f + near : 0f))
                return 0;
            return 1;
        }
    }
}
