/*
 * Drives the rival's choices each frame. Think runs the general fight brain, or hands the whole
 * frame to TowerThink while _tw is set. The tower round moves through the Tw states held in _twAt
 * (to a face, climbing it, the tell, the pour, to the turn spot, the swell, gone), and _twT is
 * zeroed at each change of state. Outside the tower, Decide picks the next act from distance,
 * height, form and the phase's cycle. Begin resets the per-act state that the stepping methods
 * share. The Villain* methods answer shared fighter hooks for showing, moving, facing, flooring
 * and resetting him.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingRival
    {
        /// <summary>
        /// Casts a ray inward from 90 out, 9 under _tw.deck, along the bearing from the middle to
        /// the player turned by up to 35°. It accepts the hit only if it lies inside the tower
        /// bounds grown by 2, faces mostly sideways, and the wall rises between 2 and SwingFrom
        /// above the ray. On success it fills the four _twFace fields that GoFace and StepFace
        /// read. On failure it returns false and leaves them as they were.
        /// </summary>
        bool FindFace(Vector3 him)
        {
            Vector3 c = _tw.mid;
            Vector3 away = him - c;
            away.y = 0f;
            // With the player within 1 of the middle the bearing from it is unreliable, so the
            // fixed _twBearing direction is used instead.
            away = away.sqrMagnitude > 1f ? away.normalized : Quaternion.Euler(0f, _twBearing, 0f) * Vector3.forward;
            away = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * away;
            float deck = _tw.deck - 9f;
            // from out past the wall, in toward the middle, just under the deck
            Vector3 start = new Vector3(c.x, deck, c.z) + away * 90f;
            // A length of 95 from 90 out reaches 5 past the middle, so a wall on the near side of
            // the tower is hit before the far one.
            if (!UnityEngine.Physics.Raycast(start, -away, out var hit, 95f, UnityEngine.Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return false;
            Bounds b = _tw.tower;
            b.Expand(2f);
            if (!b.Contains(hit.point)) return false; // out past another wall: not this one
            Vector3 n = hit.normal;
            n.y = 0f;
            // The normal has unit length, so a flat part under 0.5 squared means the surface is
            // tilted more than 45° from upright.
            if (n.sqrMagnitude < 0.5f) return false; // a roof or a ledge, not a wall
            n.Normalize();
            // Stepping 1.6 behind the hit point puts the ground probe on top of the wall. The cap
            // of deck + 3 keeps it from finding a higher roof.
            Vector3 beneath = hit.point - n * 1.6f;
            float top = Ground(beneath, _tw.deck + 3f);
            // Example: with deck 40 the ray runs at 31. A top of 32 is only 1 high and is
            // rejected. A top of 45 is 14 high and passes if SwingFrom is at least 14.
            if (top - deck < 2f || top - deck > SwingFrom) return false; // too short or too tall a face
            _twFaceN = n;
            // He hangs 0.55 out from the hit point along the normal, so he is placed off the
            // surface rather than in it.
            _twFaceAt = hit.point + n * 0.55f;
            _twFaceTop = top;
            _twFaceLip = new Vector3(beneath.x, top, beneath.z);
            return true;
        }
        /// <summary>
        /// The state flags are cleared before Fly() is called. _twTo points at the lip, and
        /// StepFace later steers him to the hang point instead. The logged height runs from the
        /// hang point up to the top.
        /// </summary>
        void GoFace()
        {
            _twAt = Tw.Go;
            _twT = 0f;
            _twAir = false;
            _twHow = 2;
            _twClimbing = false;
            _twDive = false;
            _twTo = _twFaceLip;
            Fly();
            TwSay("in under the crown's lip, to crawl up its face (" + (_twFaceTop - _twFaceAt.y).ToString("0") + " m)");
        }
        // up the tower's face to its lip
        void StepFace(float dt)
        {
            // Before the climb he must be flying. If his move has already ended with none, the
            // round takes a breath of FadeFor rather than waiting forever.
            if (!_twClimbing)
            {
                if (_move != Move.Fly)
                {
                    if (_move == Move.None)
                        TwBreath(FadeFor);
                    return;
                }
                _act = Act.Fly;
                _flyTo = _twFaceAt;
                _flySpeed = 13f;
                // Within 1.1 of the hang point he switches to the climb. The wall fields, roof
                // point and zeroed velocity set here are what the Climb move reads.
                if (Vector3.Distance(_mp, _twFaceAt) < 1.1f)
                {
                    _wFace = _twFaceAt;
                    _wN = _twFaceN;
                    _wTop = _twFaceTop;
                    _roofAt = _twFaceLip;
                    // Only x and z snap to the face. His current height is kept, so the climb
                    // starts where he arrived.
                    _mp = new Vector3(_twFaceAt.x, _mp.y, _twFaceAt.z);
                    _mv = Vector3.zero;
                    _move = Move.Climb;
                    _act = Act.Climb;
                    _twClimbing = true;
                    SwingSfx.Scene("land_heavy", _mp, 0.35f, 8f, 22000);
                }
                else if (_twT > 9f)
                    TwBreath(0.3f);
                return;
            }
            // Once he is climbing he waits out the climb and any leap off the top. Arrived runs
            // only when the move has ended with none.
            if (_move == Move.Climb || _move == Move.Leap) return;
            if (_move == Move.None) Arrived();
        }
        // nothing under him for a long way down
        bool OverADrop(Vector3 him) => Ground(him, him.y + 1f) < Mathf.Min(him.y, _tw.deck) - 25f;
        // the tell before the spray
        void StepTell()
        {
            bool air = _move == Move.Fly;
            // On the tracks _twT is held at zero while the player is farther than SwingFrom, so
            // the tell does not run until the player comes near.
            if (_tw.onTracks && Flat(Him - Feet) > SwingFrom)
            {
                _twT = 0f; // on the tracks he waits until the player is near
                return;
            }
            if (!air && _move == Move.None && Flat(Him - Feet) > SwingFrom)
            {
                GoAir(false, false); // too far: take to the air
                return;
            }
            if (air)
            {
                // When diving he hovers by the player at 6. Otherwise he holds his place in the
                // air at 2.
                _flyTo = _twDive ? SprayHover(Him, true) : HoldAir();
                _flySpeed = _twDive ? 6f : 2f;
            }
            else
                vel.x = vel.z = 0f;
            _act = Act.Spray;
            _glowFlare = true;
            // The check passes only while _twT is within one and a half frames of zero, so the
            // growl plays once at the start of the tell.
            if (_twT <= Time.deltaTime * 1.5f)
                SwingSfx.Scene("big_cat_growl", Feet + Vector3.up * 1.4f, 0.8f, 16f, 22000);
            // The tell lasts Tell(0.6), which is 0.6 at Hard 1 and about 0.42 at Hard 2.
            if (_twT < Tell(0.6f)) return;
            _twAt = Tw.Pour;
            _twT = 0f;
            TwSay("the spray: " + SprayName + (air ? ", from the air" : ""));
        }
        // one spray of his round
        void StepPour(float dt, float d)
        {
            bool air = _move == Move.Fly;
            if (air)
            {
                _flyTo = _twDive ? SprayHover(Him, true) : HoldAir();
                _flySpeed = _twDive ? 6f : 2f;
            }
            else
                vel.x = vel.z = 0f;
            _act = Act.Spray;
            _glowFlare = true;
            // The spray lasts 0.44 on the tracks, or 1.8, 2.2 and 2.6 in phases 1, 2 and 3.
            float shot = _tw.onTracks ? 0.44f : _phase == 3 ? 2.6f : _phase == 2 ? 2.2f : 1.8f;
            Vector3 him = Him;
            // A spray ends on time or as soon as the player is beyond KeepOff, and either way it
            // counts toward _twSprays.
            if (_twT > shot || d > KeepOff)
            {
                _glowFlare = false;
                _pour = 0f;
                _twSprays++;
                TwSay("spray " + _twSprays + " of " + _tw.sprays + " done (" + Mathf.RoundToInt(health / VillainMax * 100f) + " % of him left)");
                // A dive follows only from a diving hover, while the round goes on, and with
                // ground under the player. The dive flag is then cleared so the next spray holds
                // in the air.
                if (air && _twDive && !RoundOver && !OverADrop(him))
                {
                    Dive(him);
                    _twDive = false;
                    TwBreath(RestFor());
                }
                else
                    TwBreath(air ? 0.9f : RestFor());
                return;
            }
            _pour = 1f;
            // Example: a player moving at (4, 0, 0) is aimed at 2.4 ahead along x. HimVel has no
            // vertical part, so the lead is flat.
            Vector3 aim = him + HimVel * 0.6f; // a step ahead, so the stream lands on him
            // The onCrown delegate may replace the aim only when the player is over a drop and the
            // delegate is set.
            if (OverADrop(him) && _tw.onCrown != null) aim = _tw.onCrown(aim); // over a drop: the tower adjusts the aim
            Pour(aim, SprayKind, dt);
        }
        // a perch near him, not the one he's on, and not right on top of the player
        int PickPerch(Vector3 him)
        {
            // Skips the current perch, and any perch within 7 of the player or 6 of him. Each
            // remaining perch scores its distance from him times FadeFor, plus a random 0–10.
            // Perches more than 26 from the player or 20 off his height get 60 more. The lowest
            // score wins, and -1 comes back when the list is empty or every perch is skipped.
            List<Vector3> ps = _tw.perches;
            int best = -1;
            float bo = float.MaxValue;
            Vector3 feet = Feet;
            for (int i = 0; i < ps.Count; i++)
            {
                if (i == _twPerch) continue;
                Vector3 p = ps[i];
                float htf = Flat(p - him), htm = Flat(p - feet);
                if (htf < 7f || htm < 6f) continue;
                // The random part only breaks near-ties between perches at similar distances. The
                // added 60 outweighs it, so distant perches lose unless nothing nearer qualifies.
                float o = htm * FadeFor + UnityEngine.Random.value * 10f;
                if (htf > 26f || Mathf.Abs(p.y - him.y) > 20f) o += 60f; // keep to where the player is
                if (o < bo) { bo = o; best = i; }
            }
            return best;
        }
        // his round is done: to the spot where he turns
        void BeginToTurn()
        {
            // On the tracks there is no walk to a turn spot: he swells where he stands. When
            // StreetLast returns true, it has taken over the ending.
            if (_tw.onTracks) { BeginSwell(); return; }
            if (StreetLast()) return;
            _twAt = Tw.ToTurn;
            _twT = 0f;
            _twAir = false;
            Vector3 turn = _tw.turnAt;
            // The share taken is measured from _twHealth0, his health when the round began, as a
            // percentage of VillainMax.
            TwSay("his round over (" + _twSprays + " sprays, " + Mathf.RoundToInt((_twHealth0 - health) / VillainMax * 100f) + " % of him taken): down to turn");
            // If he is already within 1.5 flat and 1 in height of the turn spot and idle, he
            // swells without moving.
            if (Flat(turn - Feet) < 1.5f && Mathf.Abs(turn.y - Feet.y) < 1f && _move == Move.None)
            {
                BeginSwell(); // he's already there
                return;
            }
            TowerReposition(turn, false);
            // The state is set again so it is ToTurn after TowerReposition returns, whatever that
            // call leaves in _twAt.
            _twAt = Tw.ToTurn;
        }
        void StepToTurn(float dt)
        {
            Vector3 turn = _tw.turnAt;
            // For _twHow 4 and 5 he waits until the move ends and 0.3 s have passed. Then he
            // either swells near the spot (4 flat, 2 high) or switches to _twHow 3 and flies.
            if (_twHow == 4 || _twHow == 5)
            {
                if (_move != Move.None || _twT < 0.3f) return;
                if (Flat(Feet - turn) < 4f && Mathf.Abs(Feet.y - turn.y) < 2f) { BeginSwell(); return; }
                _twHow = 3;
                Fly();
                return;
            }
            if (_move == Move.Fly)
            {
                Vector3 abv = turn + Vector3.up * 1.4f;
                _flyTo = abv;
                _flySpeed = 13f;
                _act = Act.Fly;
                // He lands within 1.3 of the point 1.4 above the spot, or after 12 seconds of
                // flight, and swells either way.
                if (Vector3.Distance(_mp, abv) < 1.3f || _twT > 12f)
                {
                    Land(false);
                    BeginSwell();
                }
                return;
            }
            if (_move != Move.None) return;
            float d = Flat(turn - Feet);
            // On foot he swells within 1.2, or after 10 seconds, so a blocked walk cannot stall
            // the round.
            if (d < 1.2f || _twT > 10f) { BeginSwell(); return; }
            // A change in height over 1.5 or a distance over WalkOffSpeed sends him flying instead
            // of walking.
            if (Mathf.Abs(turn.y - Feet.y) > 1.5f || d > WalkOffSpeed) { Fly(); return; } // a floor up, a floor down, or far
            Steer(turn, 4f, dt, FadeFor);
        }
        // the flare and its noise grow, and then he's gone
        void BeginSwell()
        {
            _twAt = Tw.Swell;
            _twT = 0f;
            // Velocity is zeroed as a whole, and StepSwell keeps the flat part at zero each frame
            // after.
            vel = Vector3.zero;
            _act = Act.Slam;
            _glowFlare = true;
            SwingSfx.Scene("big_cat_growl", Feet + Vector3.up * 1.4f, 0.9f, 20f, 22000);
        }
        void StepSwell()
        {
            vel.x = vel.z = 0f;
            _act = Act.Slam;
            _glowFlare = true;
            float want = Tell(0.9f);
            // k ramps from 0 to 1 over Tell(0.9). Example at Hard 1: at _twT 0.45, k is 0.5 and
            // the flare size 0.3.
            float k = Mathf.Clamp01(_twT / want);
            _swellK = k;
            Flare(Feet + Vector3.up * 1.2f, 0.6f * k, 3f);
            if (_twT < want) return;
            _swellK = 0f;
            _glowFlare = false;
            FadeFlare(Feet + Vector3.up * 1.2f, 3f);
            _twAt = Tw.Gone;
            _twT = 0f;
            // Resetting _engagedSince means the next time he is engaged the engage time starts
            // afresh.
            _engagedSince = -1f;
            SwingSfx.Scene("whoosh", Feet + Vector3.up, 1.1f, SwingFrom, 22000f);
            TwSay("into the light: the gorilla again");
        }
        // his stoop on the tower
        void TowerLate()
        {
            // It does nothing without the tower or rig, with a stoop of about zero, while he is
            // inactive, or while he is Down.
            if (_tw == null || _rig == null || _towerStoop <= 0.001f || !_root.gameObject.activeInHierarchy || Down) return;
            SwingProceduralRig r = _rig;
            Vector3 ax = r.transform.right;
            // This smoothstep eases the stoop: a raw 0.25 gives 0.156 and 0.5 gives 0.5, so the
            // bend starts and ends gently.
            float s = _towerStoop * _towerStoop * (3f - 2f * _towerStoop);
            // Each bone turns about the rig's right axis by its angle times s. The lumbar bone
            // uses SwingFrom as its angle.
            if (r.BoneLumbar != null) r.BoneLumbar.RotateAround(r.BoneLumbar.position, ax, SwingFrom * s);
            if (r.BoneUpperBody != null) r.BoneUpperBody.RotateAround(r.BoneUpperBody.position, ax, 22f * s);
            if (r.BoneHead != null) r.BoneHead.RotateAround(r.BoneHead.position, ax, 18f * s);
            Arm(r.BoneShoulderL, ax, -48f * s);
            Arm(r.BoneShoulderR, ax, -48f * s);
        }

        /// <summary>
        /// VillainMan is clamped to 1–2, so only the first two names are ever chosen and a 3 reads
        /// as the second.
        /// </summary>
        public static string VillainName => VillainNames[Mathf.Clamp(VillainMan, 1, 2) - 1];
        /// <summary>Asks for the rival to be summoned.</summary>
        public static void SummonNow() => _summonAsked = true;
        /// <summary>Whether the rival is out and alive in town, and where he stands.</summary>
        public static bool OnTheMap(out Vector3 at)
        {
            at = Vector3.zero;
            SwingRival r = _live;
            // Gives false with the zero vector for no live rival, a disabled one, or story play.
            // The next line adds being aside, away, devoured or defeated.
            if (r == null || !r.isActiveAndEnabled || !r.rivalEnabled || SwingSaveGame.InStory) return false;
            if (r._asideWhy != null || r._away || r._devouredT > 0f || r.Defeated) return false;
            at = r.Feet;
            return true;
        }
        /// <summary>
        /// The floor of 6 keeps the health fractions in Phase and the logs from dividing by a tiny
        /// or zero maximum.
        /// </summary>
        float VillainMax => Mathf.Max(6f, VillainHealth);
        float Hard => Mathf.Clamp(VillainHard, .5f, 2f);
        Vector3 Feet => pos / U;
        Vector3 Him => _playerT != null ? _playerT.position : Feet;
        Vector3 HimVel
        {
            get
            {
                // Without a rigidbody the player counts as still. The vertical part is dropped so
                // the aim lead stays level.
                Vector3 v = _playerRb != null ? _playerRb.linearVelocity : Vector3.zero;
                v.y = 0f;
                return v;
            }
        }
        static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
        /// <summary>
        /// The inputs are scaled by U and the result divided by it, so callers give and get heights
        /// in the same units as Feet.
        /// </summary>
        static float Ground(Vector3 p, float maxY) => SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, maxY * U) / U;
        static void Say(string what) => Debug.Log("[SWING] rival · " + what);

        /// <summary>
        /// He is shown unless hidden for dressing, in a giant form, dead as a giant, or hidden by
        /// the tower. Between forms he is shown anyway. After the tower sends him Gone, a grace
        /// period keeps him shown at full swell until _twT reaches MostOfHim, and the swell drops
        /// when it ends. The root object is toggled only when it differs, and the result is
        /// returned.
        /// </summary>
        bool VillainShown(float dt, string aside)
        {
            // which of the villains he is
            int man = SwingFinalVillain.On ? 3 - (int)SwingFinalVillain.Worn : SwingSides.His == SwingSides.Side.Shark ? 2 : SwingFinalVillain.Wanted;
            if (_tw != null) man = _tw.man;
            if (man != 0 && man != VillainMan) VillainMan = man;
            // A change of dress starts only when none is under way and the check on his feet'
            // position says he is not seen.
            if (VillainMan != _dressedAs && _dressing == null && !SwingJobUnseen.Seen(Feet))
                StartDressing();
            StepFormChange(ChangeDt);
            if (_giant != Giant.None) StepGiant(dt, aside);
            bool show = !_hiddenDress && _giant == Giant.None && !_giantDead && !TowerHides;
            if (_between && !_hiddenDress && !_giantDead) show = true; // between forms he stays shown
            if (_tw != null && _twAt == Tw.Gone && _twT < MostOfHim
                && _giant == Giant.None && !_hiddenDress && !_giantDead)
            {
                show = true;
                _swellK = 1f;
                _graceSwell = true;
            }
            else if (_graceSwell)
            {
                _graceSwell = false;
                if (!_between) _swellK = 0f;
            }
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
            return show;
        }

        bool VillainMoves(float dt, string aside)
        {
            // falling limp, or getting up: no moves of his own until he's on his feet
            if (mode == "ragdoll" || mode == "getup")
            {
                if (_move != Move.None) EndMove(false);
                if (_act != Act.Brawl && _act != Act.Chase && _act != Act.Rest) Begin(Act.Rest, 1f);
                _brawl = false;
                return false;
            }
            if (_between)
            {
                BetweenStep(ChangeDt);
                return true;
            }
            // The last land point is updated only while he stands idle on land.
            if (grounded && _move == Move.None && OnLand(Feet)) _lastLand = Feet;
            Think(dt, aside);
            return StepMove(dt);
        }

        Vector3 VillainFaces(Vector3 him)
        {
            // climbing he faces into the wall
            if (_move == Move.Climb) return pos - new Vector3(_wN.x, 0f, _wN.z) * 33.800003f;
            // in the air he faces the way he's going
            if ((_move == Move.Fly || _move == Move.Dive || _move == Move.Leap || _move == Move.Swing) && Flat(_mv) > 4f)
                return pos + new Vector3(_mv.x, 0f, _mv.z) * U;
            return him;
        }

        /// <summary>
        /// He brawls only under the shared logic, not his own, and only after the growl tell set by
        /// BrawlTell has run out.
        /// </summary>
        bool VillainBrawls(bool own) => !own && _brawl && Time.time >= _brawlTellUntil;

        /// <summary>
        /// While between forms the punch state is cleared and the hit and cooldown timers count
        /// down, stopping at zero. He backs off while the hit timer still runs.
        /// </summary>
        void VillainBetween(float dt)
        {
            punchT = 0f;
            punchStage = 0;
            punchHit = false;
            hitT = Mathf.Max(0f, hitT - dt);
            aiCool = Mathf.Max(0f, aiCool - dt);
            comboCool = Mathf.Max(0f, comboCool - dt);
            mode = hitT > 0f ? "backoff" : "approach";
        }

        /// <summary>
        /// Damage below zero counts as none, and one hit can take at most MostOfHim times
        /// VillainMax.
        /// </summary>
        float VillainCost(float points) => Mathf.Min(Mathf.Max(0f, points), VillainMax * MostOfHim);
        // one big hit, or enough hits close together, puts him down
        bool VillainFloors(float force)
        {
            // Poise falls by 70 each second since the last hit. A single force of 260 or more
            // floors him at once. Otherwise forces add up until they reach 230 × √Hard, or 85% of
            // that in phase 3. Example at Hard 1, phase 1: a hit of 150, then another 0.5 s later,
            // gives 150 − 35 + 150 = 265 ≥ 230, so he is floored and poise returns to zero.
            float now = Time.time;
            _poise = Mathf.Max(0f, _poise - (now - _poiseAt) * 70f);
            _poiseAt = now;
            if (force >= 260f)
            {
                _poise = 0f;
                return true;
            }
            _poise += force;
            float limit = 230f * Mathf.Sqrt(Hard) * (_phase >= 3 ? .85f : 1f);
            if (_poise < limit) return false;
            _poise = 0f;
            return true;
        }
        void VillainFresh()
        {
            // Puts him back at the start of a fight: any move is ended, the giant removed, phase 1
            // with full poise and a fresh hurt mark, corpse and wounds cleared, and the megalodons
            // called off.
            if (_move != Move.None) EndMove(false);
            GiantGone(true);
            _act = Act.Chase; _actT = 0f; _step = 0; _brawl = false; _phase = 1; _poise = 0f; _hurtAtRetreat = 1f; _engagedSince = -1f; _giantDead = false; _beatenSaid = false;
            ClearCorpse(false); _manWoundsDue = 0;
            SwingApexMegalodons.Foe = false;
        }
        /// <summary>
        /// Ends his move and giant, and drops the form change only when now is set. The beasts and
        /// megalodons are always called off, but the message is logged only if one was active. He
        /// goes back to Chase with no rest.
        /// </summary>
        void VillainAway(string why, bool now = false)
        {
            if (_move != Move.None) EndMove(false);
            if (_giant != Giant.None) GiantGone(now);
            if (now)
            {
                FormChangeOff();
            }
            if (SwingApexBeasts.SendOff() > 0 || SwingApexMegalodons.Foe) Say("his powers put by (" + why + ")");
            SwingApexMegalodons.Foe = false;
            SwingApexBeasts.FoeAbout = false;
            Begin(Act.Chase, 0f);
        }

        void Think(float dt, string aside)
        {
            float now = Time.time;
            // Both timers advance before the tower check, so they still run during the tower
            // round.
            _actT += dt;
            _stepT += dt;
            if (_tw != null)
            {
                TowerThink(dt); // the tower's round runs on its own
                return;
            }
            // how many beasts come, scaled by how hard he is
            SwingApexBeasts.FoeMost = Mathf.Clamp(Mathf.RoundToInt(VillainAnimals * Mathf.Lerp(.75f, 1.25f, (Hard - .5f) / 1.5f)), 2, 60);
            SwingApexBeasts.FoeWounds = Hard;
            // An aside, a defeat and a dead player each end the frame before FoeAbout is set. Each
            // one clears the brawl.
            if (aside != null)
            {
                if (_act != Act.Chase || _move != Move.None || _giant != Giant.None) VillainAway(aside);
                _brawl = false;
                return;
            }
            if (Defeated)
            {
                if (_act != Act.Rest) { VillainAway("beaten"); _act = Act.Rest; }
                _brawl = false;
                return;
            }
            SwingApexBeasts.FoeAbout = true;
            if (SwingPlayerDamage.Dead)
            {
                // A dive or leap already under way is left to finish. Other moves end.
                if (_move != Move.None && _move != Move.Dive && _move != Move.Leap) EndMove(true);
                if (_act != Act.Rest) Begin(Act.Rest, 2f);
                _brawl = false;
                return;
            }
            Vector3 foot = Feet;
            Vector3 him = Him;
            float d = Flat(him - foot);
            float dy = him.y - foot.y;
            // Engage, Phase and Megas run every frame before the act runs, so the act sees this
            // frame's phase.
            Engage(d, now);
            Phase();
            Megas(d);
            switch (_act)
            {
                case Act.Chase:
                    Chase(dt, d, dy, now);
                    break;
                case Act.Brawl:
                    Brawl(d, dy);
                    break;
                case Act.Spray:
                    Spray(dt, d, now);
                    break;
                case Act.Slam:
                    Slam(d, now);
                    break;
                case Act.Climb:
                    Climb(dt, d, now);
                    break;
                case Act.Roof:
                    Roof(dt, d, dy, now);
                    break;
                case Act.Fly:
                    Fly(dt, d, now);
                    break;
                case Act.Travel:
                    Travel(d, now);
                    break;
                case Act.ToOpen:
                    ToOpen(dt, now);
                    break;
                case Act.Rest:
                    Rest(dt, d, now);
                    break;
                case Act.Enter:
                    // his entrance: once it's done he rests
                    if (_move == Move.None)
                    {
                        _entering = false;
                        Begin(Act.Rest, .8f);
                    }
                    break;
                case Act.Swing:
                    SwingAct(d, now);
                    break;
                case Act.Change:
                case Act.Giant:
                case Act.Unchange:
                    break;
            }
        }

        void Begin(Act a, float restFor = 0f)
        {
            // Only acts that move him or change his form are logged, and only when the act
            // actually changes.
            if (a != _act && (a == Act.Climb || a == Act.Fly || a == Act.Travel || a == Act.Change
                              || a == Act.ToOpen || a == Act.Roof || a == Act.Swing))
                Say(Doing(a));
            _act = a;
            _actT = 0f;
            _step = 0;
            _stepT = 0f;
            // The brawl flag is true only for the Brawl act, so any other act stops his brawling.
            _brawl = a == Act.Brawl;
            _roofSpray = false;
            _pour = 0f;
            // the swell and the flare stay on through a change
            if (a != Act.Change)
            {
                _swellK = 0f;
                _glowFlare = false;
            }
            // A rest lasts at least FadeFor, however small restFor is.
            if (a == Act.Rest) _rest = Mathf.Max(FadeFor, restFor);
        }

        static string Doing(Act a)
        {
            switch (a)
            {
                case Act.Climb:
                    return "up a building";
                case Act.Fly:
                    return "into the air";
                case Act.Travel:
                    return "flies to him";
                case Act.Change:
                    return "changes form";
                case Act.ToOpen:
                    return "to open ground to change";
                case Act.Roof:
                    return "on a roof";
                case Act.Swing:
                    return "on his webs";
                default:
                    return a.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Example: Cool(6, 4, 2) in phase 2 at Hard 2 gives 2.
        /// </summary>
        float Cool(float p1, float p2, float p3) => (_phase == 1 ? p1 : _phase == 2 ? p2 : p3) / Hard;
        /// <summary>
        /// Example: Hard 2 gives 0.9 / 1.414 ≈ 0.64. The 0.3 floor keeps any tell from getting
        /// shorter than that.
        /// </summary>
        float Tell(float s) => Mathf.Max(.3f, s / Mathf.Sqrt(Hard));
        /// <summary>
        /// Example: phase 3 at Hard 2 gives a rest of 0.5.
        /// </summary>
        float RestFor() => (_phase == 1 ? 2.4f : _phase == 2 ? 1.8f : 1f) / Hard;

        void Phase()
        {
            // Example: 50 of 100 health is 0.5, which is phase 2. At exactly 0.66 he is already in
            // phase 2.
            float frac = health / VillainMax;
            int f = frac > .66f ? 1 : frac > .33f ? 2 : 3;
            if (f == _phase) return;
            int was = _phase;
            _phase = f;
            // A phase that drops back, as when health rises, is taken silently with no roar or
            // dispatch.
            if (f < was) return;
            Say("phase " + f + " (" + Mathf.RoundToInt(frac * 100f) + "%): " + (f == 2 ? "the giant forms, the flights and the roofs more often" : "sprays with no breath between"));
            // a roar at each new phase
            SwingSfx.Scene("big_cat_roar", Feet + Vector3.up, .9f, SwingFrom, 22000f);
            // This shares _dispatchAt with Engage, so responders are sent at most once per 40
            // seconds between them.
            if (Time.time - _dispatchAt > 40f)
            {
                _dispatchAt = Time.time;
                SwingResponders.Dispatch(Feet, false, true);
            }
        }

        void Engage(float d, float now)
        {
            // He counts as engaged within 120 flat, unless defeated or still entering.
            // _lastEngaged is refreshed every frame he is in range.
            if (d < 120f && !Defeated && !_entering)
            {
                if (_engagedSince < 0f)
                {
                    _engagedSince = now;
                    // The banner and log show only when the gap since the last engage is more than
                    // SwingFrom, so short breaks in range do not repeat them.
                    if (now - _lastEngaged > SwingFrom)
                    {
                        SwingToast.Big("THE FINAL VILLAIN", VillainName, SwingUI.VillainC, 3.5f, "rival");
                        Say(VillainName + " comes for him (" + Mathf.RoundToInt(health) + " of " + Mathf.RoundToInt(VillainMax) + ")");
                        if (now - _dispatchAt > 40f)
                        {
                            _dispatchAt = now;
                            SwingResponders.Dispatch(Feet, false, true);
                        }
                    }
                }
                _lastEngaged = now;
                // Within 80, bystanders are alerted at most every 1.2 seconds.
                if (now >= _panicAt && d < 80f)
                {
                    _panicAt = now + 1.2f;
                    SwingBystanders.TriggerAlert(pos.x, pos.z, 4f, 2f);
                }
            }
            else if (now - _lastEngaged > 3f)
            {
                _engagedSince = -1f;
            }
        }

        // in the water the megalodons join the fight
        void Megas(float d)
        {
            // The megalodons are called once, when the player is wet within 140 and they are not
            // already foes.
            if (MayMegas && SwingSwim.Wet && d < 140f && _phase >= 1 && !SwingApexMegalodons.Foe)
            {
                SwingApexMegalodons.Foe = true;
                SwingToast.Big("MEGAS", "IN THE WATER", SwingUI.VillainC, 2.5f, "megas");
                Say("the fight's in the water: MEGAS called");
                _megasSince = Time.time;
            }
            if (SwingApexMegalodons.Foe && !SwingSwim.Wet && Time.time - _megasSince > 20f)
            {
                SwingApexMegalodons.Foe = false;
                Say("MEGAS sent off");
            }
            // The time is refreshed every wet frame, so they are sent off 20 seconds after the
            // player leaves the water.
            if (SwingSwim.Wet) _megasSince = Time.time;
        }

        // the form that answers the player's giant form
        static string Counter(string his)
        {
            // Unmatched form names and null give null, and Decide then skips the change.
            switch (his)
            {
                case "APE":
                case "BEAR":
                case "ELEPHANT":
                    return "SNAKE";
                case "CAT":
                case "WOLF":
                case "CROCODILE":
                case "SNAKE":
                    return "CAT";
                default:
                    return null;
            }
        }

        // the player is up: flying, floating, aloft above him, or well above his level
        bool HeIsUp(float dy)
        {
            // The motor is looked up once and kept, and is null while there is no player.
            if (_hisMotor == null && _playerT != null) _hisMotor = _playerT.GetComponent<SwingPlayerMotor>();
            // Flying or floating counts at any height. Aloft counts only more than 3 above him.
            // More than 5 above counts with or without a motor.
            return (_hisMotor != null && (_hisMotor.Flying || _hisMotor.Floating || (_hisMotor.Aloft && dy > 3f))) || dy > 5f;
        }

        // whether an act is open to him now
        bool CanDo(Act a, float d, float dy, float now, bool up)
        {
            // Each act needs its May flag and its cooldown time passed, plus its own bands of
            // distance and height. The Brawl case checks only range and height. Acts not listed
            // are never open.
            switch (a)
            {
                case Act.Brawl:
                    return !up && Mathf.Abs(dy) < 1.5f && d < 9f;
                case Act.Slam:
                    return MaySlam && now >= _slamAt && !up && d < 9f && Mathf.Abs(dy) < 3f;
                case Act.Spray:
                    return MaySpray && now >= _sprayAt && d > 5f && d < 32f && Mathf.Abs(dy) < 9f;
                case Act.Fly:
                    return MayFly && now >= _flyAt;
                case Act.Change:
                    return MayChange && now >= _changeAt && d < 60f && !up; // near enough, and the player not up
            }
            return false;
        }

        // picks his next act from where the player is and the phase's cycle
        void Decide(float d, float dy, float now)
        {
            // the player in the water or off land: he waits
            if (SwingSwim.Wet || !OnLand(Him)) { Begin(Act.Rest, 1.5f); return; }
            // far off: swing, fly or run after him
            if (d > 90f)
            {
                if (d < SwingFar && CanSwing(now)) { SwingAfterHim(); return; }
                if (MayFly) { Begin(Act.Travel); return; }
                // A summon is asked for only when he cannot swing and cannot fly.
                if (d > 250f) _summonAsked = true; // very far: ask for a summon
                Begin(Act.Chase);
                return;
            }
            bool up = HeIsUp(dy);
            // the player in a giant form: he changes to answer it
            string his = SwingApexGiant.HisForm;
            string counter = his != null ? Counter(his) : null;
            // He does not answer with a change twice in a row.
            if (counter != null && CanDo(Act.Change, d, dy, now, up) && _lastAttack != Act.Change)
            {
                Say("he's the giant " + his.ToLowerInvariant() + ": the " + counter.ToLowerInvariant() + " to answer it");
                Pick(Act.Change);
                BeginChange(d, counter);
                return;
            }
            // the player is up: webs, air, wall or spray
            if (up)
            {
                // The webs are used only when the player is more than 5 up but not in the air by
                // motor, such as standing on a roof.
                if ((_hisMotor == null || (!_hisMotor.Flying && !_hisMotor.Floating && !_hisMotor.Aloft)) && dy > 5f && CanSwing(now) && _lastAttack != Act.Swing)
                {
                    Say("he's up on a roof: on his webs up to him");
                    _lastAttack = Act.Swing;
                    SwingAfterHim();
                    return;
                }
                if (CanDo(Act.Fly, d, dy, now, up) && _lastAttack != Act.Fly)
                {
                    Say("he's up: into the air after him");
                    Pick(Act.Fly);
                    Begin(Act.Fly);
                    return;
                }
                if (MayClimb && now >= _climbAt && (_hisMotor == null || !_hisMotor.Flying)
                    && FindWall(out _))
                {
                    Say("he's up: up the wall to him");
                    _lastAttack = Act.Climb;
                    Begin(Act.Climb);
                    return;
                }
                if (CanDo(Act.Spray, d, dy, now, up) && _lastAttack != Act.Spray)
                {
                    Pick(Act.Spray);
                    Begin(Act.Spray);
                    return;
                }
                // When nothing fits while the player is up, he rests for half the usual time and
                // decides again.
                Begin(Act.Rest, RestFor() * .5f);
                return;
            }
            // hurt: up to a roof
            if (_hurtAtRetreat - health / VillainMax > .18f && MayClimb && now >= _climbAt && _phase >= 2 && _lastAttack != Act.Climb && FindWall(out _))
            {
                Say("hurt: up to a roof");
                _lastAttack = Act.Climb;
                Begin(Act.Climb);
                return;
            }
            // otherwise the phase's cycle of attacks
            var beats = Cycle[Mathf.Clamp(_phase, 1, 3)];
            for (int i = 0; i < beats.Length; i++)
            {
                // The scan starts at _beat and skips the last attack and any act not open now.
                Act want = beats[(_beat + i) % beats.Length];
                if (want == _lastAttack || !CanDo(want, d, dy, now, up)) continue;
                // _beat moves past the chosen act, so the next decision starts on the act after
                // it.
                _beat = (_beat + i + 1) % beats.Length;
                if ((want == Act.Brawl && d > 3.5f) || (want == Act.Slam && d > 7f))
                {
                    // A brawl beyond 3.5 or a slam beyond 7 steps _beat back one and chases, so
                    // the same act is tried again once he is closer. Example: four beats, _beat 1,
                    // the act at index 2 chosen, gives _beat 3, stepped back to 2.
                    _beat = (_beat + beats.Length - 1) % beats.Length;
                    Begin(Act.Chase);
                    return;
                }
                Pick(want);
                if (want == Act.Brawl) { Begin(Act.Brawl); BrawlTell(); }
                else if (want == Act.Change) BeginChange(d, null);
                else Begin(want);
                return;
            }
            Begin(d > 3.5f ? Act.Chase : Act.Brawl);
        }

        void Pick(Act a)
        {
            // The last attack is stored so the next Decide skips repeating it.
            _lastAttack = a;
            Say("phase " + _phase + ": " + a.ToString().ToLowerInvariant() + " (beat " + _beat + ")");
        }

        void BrawlTell()
        {
            // a growl before the brawl
            SwingSfx.Scene("big_cat_growl", Feet + Vector3.up * 1.4f, .6f, 10f, 22000f);
            // VillainBrawls holds off the brawl until this time, so the growl plays before the
            // first blow.
            _brawlTellUntil = Time.time + Tell(.35f);
        }
    }
}
