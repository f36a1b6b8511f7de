/*
 * Runs the rival's scripted set-pieces: a ridden-wolf form, a street bout and a tower bout. The
 * public static entry points act only on the single live instance `_live`, and most return quietly
 * when there is none or no set is held in `_tw`. TowerTake loads a set and parks him in
 * `Tw.Hidden`, TowerShow and TowerGo bring him out, and TowerThink then runs one beat each step
 * from `_twAt`. Breath leads to NextBeat, then Go, then Perched or Tell, with HurtEnough or
 * RoundOver leading on to BeginToTurn. TowerLet clears `_tw`, which ends the health floor kept by
 * TowerKeep and sends him away.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingRival : MonoBehaviour
    {
        /// <summary>The wolf form while someone rides it: it snaps and
        /// swipes at the rider, bucks, and runs off to a new spot; the
        /// form ends when its share says he's taken.</summary>
        private bool RiddenWolf(float dt)
        {
            // The form stops as soon as the wolf, the giant root or the ride is gone. Resetting
            // `_rideSince` to -1 marks the next ride as new, so its opening wait runs again.
            if (_wolf == null || _giantRoot == null || !SwingGiantRide.Rides(_giantRoot))
            {
                _rideSince = -1f;
                return false;
            }

            // Every ride timer below is an absolute Time.time stamp compared against `now`, not a
            // countdown.
            float now = Time.time;
            pos = _wolf.Feet * U;
            // A negative `_rideSince` means no ride was running last frame. On the first ridden
            // frame the first strike is scheduled after Tell(1.2f), the first run 0.6 s in, and
            // any stale pending swipe is cleared.
            if (_rideSince < 0f)
            {
                // New ride: a short wait before the first go.
                _rideSince = now;
                _rideNext = now + Tell(1.2f);
                _rideRunAt = now + 0.6f;
                _rideSwipeAt = -1f;
                _wolf.Say("growl");
                Say("he's on the wolf's back");
            }

            // Panic the bystanders nearby.
            if (now - _panicAt > 0.8f)
            {
                // Rate-limited to at most one alert per 0.8 s, centred on the wolf's x/z with the
                // arguments 3 and 2.
                _panicAt = now;
                SwingBystanders.TriggerAlert(pos.x, pos.z, 3f, 2f);
            }

            // When PouredInto takes the frame, the rest of the ride logic is skipped but the form
            // still reports itself as running.
            if (PouredInto(dt, "wolf")) return true;

            if (FormOver(null, true, 0f, dt))
            {
                // The rider is released from the giant root before the form ends, so he is not
                // left riding a finished form.
                SwingGiantRide.LetGoOf(_giantRoot);
                return true;
            }

            // During a leap no snap, buck or run is started, and a pending swipe waits until the
            // leap is over.
            if (_wolf.Leaping) return true;

            // The rider's position is read once and shared by the snap and the later swipe.
            Vector3 rider = SwingGiantRide.RiderAt;
            if (now >= _rideNext)
            {
                // The snap needs the head within 0.75 × `_giantLen` of the rider plus a 55 % roll.
                // With `_giantLen` 4 that is 3 units; otherwise he bucks.
                if (Vector3.Distance(_wolf.HeadAt, rider) < 0.75f * _giantLen
                    && UnityEngine.Random.value < 0.55f)
                {
                    // The rider is near the head: snap, then swipe
                    // (the swipe lands 0.3s later).
                    _wolf.StrikeAt(true, rider);
                    _wolf.Bite();
                    _wolf.Say("snap");
                    _rideSwipeAt = now + 0.3f;
                }
                else
                {
                    // Otherwise buck for a moment.
                    _rideBuckUntil = now + 0.9f;
                    _rideBuckAt = now;
                    _wolf.Say("growl");
                }
                // The next choice comes 2.2–3.6 s later, divided by Hard. With Hard 2 the gap is
                // 1.1–1.8 s.
                _rideNext = now + UnityEngine.Random.Range(2.2f, 3.6f) / Hard;
            }

            if (_rideSwipeAt > 0f && now >= _rideSwipeAt)
            {
                // Clearing the stamp first makes the swipe fire exactly once per snap.
                _rideSwipeAt = -1f;
                _wolf.StrikeAt(false, rider);
                Vector3 h = rider - _wolf.Middle;
                // The push direction runs from the body's middle to the rider. It falls back to
                // straight up when the two nearly coincide, to avoid normalizing a zero vector.
                h = h.sqrMagnitude > 1e-4f ? h.normalized : Vector3.up;
                // The push is 9 along that direction plus 3 upward. The last argument is 0.75 ×
                // Hard clamped to [0.6, 1.4], so it ranges from 0.45 to 1.05.
                SwingGiantRide.Struck(
                    _giantRoot, _wolf.HeadAt, h * 9f + Vector3.up * 3f,
                    0.75f * Mathf.Clamp(Hard, 0.6f, 1.4f));
            }

            if (now < _rideBuckUntil && now >= _rideBuckAt)
            {
                // Inside the 0.9 s buck window the wolf flinches to a random side every 0.28 s.
                // Because `_rideBuckAt` starts at `now`, the first flinch lands in the same frame,
                // giving flinches at 0, 0.28, 0.56 and 0.84 s.
                _wolf.Flinch((UnityEngine.Random.value < 0.5f) ? -1f : 1f);
                _rideBuckAt = now + 0.28f;
            }

            // Runs wait for any buck to finish, and then come at least 2.2 s apart.
            if (now >= _rideRunAt && now >= _rideBuckUntil)
            {
                _rideRunAt = now + 2.2f;
                Vector3 feet = _wolf.Feet;
                // The raw goal lies on a random heading at 1.5 × max(4, `_giantLen`), so at least
                // 6 units away. A spot found by StreetAhead at that range replaces it.
                Vector3 goal = feet
                               + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward
                               * (1.5f * Mathf.Max(4f, _giantLen));
                if (StreetAhead(feet, 1.5f * Mathf.Max(4f, _giantLen), out Vector3 safe))
                    goal = safe;
                // The goal's height is replaced by Ground sampled from 2 above the current feet
                // height.
                _wolf.Walk(new Vector3(goal.x, Ground(goal, feet.y + 2f), goal.z), 9f);
            }
            return true;
        }

        // ================================================================
        //  THE STREET: the Boss on a span — grounded, or hovering.
        // ================================================================
        public static void StreetRunTo(float along)
        {
            SwingRival r = _live;
            // Only stores the value on the live instance; with none live, the call does nothing.
            if (r != null) r._scRunTo = along;
        }

        // The street's last bar: hurt below its line, he holds where he
        // is with the flare's glow and the street is told. True when
        // there is one.
        private bool StreetLast()
        {
            // Requires a street set with an onLast callback and a positive endBelow line, and
            // HurtEnough must hold. An endBelow of 0 or less means the street has no last bar.
            if (_tw == null || !_tw.street || _tw.onLast == null
                || _tw.endBelow <= 0f || !HurtEnough) return false;
            _twAt = Tw.Last;
            _twT = 0f;
            // The hold spot is his flight position while flying, else his feet.
            _twHoldAt = _move == Move.Fly ? _mp : Feet;
            _glowFlare = true;
            _pour = 0f;
            _brawl = false;
            // The logged share is health over VillainMax. Health 30 of 200 reads "15 %".
            TwSay("hurt down to the line (" + Mathf.RoundToInt(health / VillainMax * 100f)
                  + " % of him): the drop");
            // A throwing callback is logged and not rethrown, so the switch to the Last beat above
            // still stands.
            try { _tw.onLast(Feet); } catch (Exception ex) { Debug.LogException(ex); }
            return true;
        }
        // The Last beat: rising to a set spot, else holding in the air
        // or standing still, with the flare's glow.
        private void StepLast()
        {
            // Runs every step in Last or Rise, keeping the brawl and the pour off and the glow on,
            // and refreshing `_lastEngaged` so he counts as engaged throughout.
            _brawl = false;
            _glowFlare = true;
            _pour = 0f;
            _lastEngaged = Time.time;
            if (_twAt == Tw.Rise)
            {
                // The Rise beat flies him toward `_twTo` at the rate StreetRise set, starting
                // flight if he is not yet flying.
                if (_move != Move.Fly) Fly();
                _flyTo = _twTo;
                _flySpeed = _twRiseSpeed;
                _act = Act.Fly;
                return;
            }
            // In the Last beat a flyer drifts back to the hold spot at speed 2, and a grounded,
            // unmoving one stands still. Any other move, such as a leap, is left to finish.
            if (_move == Move.Fly) { _flyTo = _twHoldAt; _flySpeed = 2f; _act = Act.Fly; return; }
            if (_move == Move.None) { vel.x = vel.z = 0f; _act = Act.Rest; }
        }
        // A rise to `to` at that rate.
        public static void StreetRise(Vector3 to, float speed)
        {
            SwingRival r = _live;
            if (r == null || r._tw == null || !r._tw.street) return;
            // Any move other than none or flight is ended first, so Fly starts from a fresh state.
            // The rate is floored at 2.
            if (r._move != Move.None && r._move != Move.Fly) r.EndMove(true);
            r._twAt = Tw.Rise;
            r._twTo = to;
            r._twRiseSpeed = Mathf.Max(2f, speed);
            r.Fly();
            SwingSfx.Scene("whoosh", r.Feet, 1.1f, SwingFrom, 22000f);
        }
        // Pin him in his hover at `at`.
        public static void StreetPut(Vector3 at)
        {
            SwingRival r = _live;
            if (r == null || r._tw == null || !r._tw.street) return;
            if (r._move != Move.Fly) r.Fly();
            // Both the flight position `_mp` and `pos` (scaled by U) are set, so the two agree.
            // Zeroing both velocities keeps him pinned.
            r._mp = at;
            r._mv = Vector3.zero;
            r.pos = at * U;
            r.vel = Vector3.zero;
            r.grounded = false;
            // The hold and target are the same point, so StepLast keeps hovering him at `at`.
            r._twAt = Tw.Last;
            r._twHoldAt = at;
            r._twTo = at;
        }
        // Stand him on the ground at `at`, turned to face `faceTo`.
        public static void StreetStand(Vector3 at, Vector3 faceTo)
        {
            SwingRival r = _live;
            if (r == null || r._tw == null || !r._tw.street) return;
            // Any move is ended before he is placed on the ground.
            if (r._move != Move.None) r.EndMove(true);
            r.pos = at * U;
            r.vel = Vector3.zero;
            r.grounded = true;
            r._twAt = Tw.Last;
            r._twHoldAt = at;
            r._twTo = at;
            Vector3 to = faceTo - at;
            to.y = 0f;
            // Facing is Atan2(x, z) of the flat direction, in radians, with 0 along +z. It is left
            // unchanged when `faceTo` is straight above or at `at`.
            if (to.sqrMagnitude > 1e-4f) r.facing = Mathf.Atan2(to.x, to.z);
        }
        // The swell: the flare's glow lifting by k; StreetGone below is
        // when he is gone into the light.
        public static void StreetSwell(float k)
        {
            SwingRival r = _live;
            if (r == null || r._tw == null || !r._tw.street) return;
            // k is clamped to 0–1, and the flare at 1.2 above his feet is drawn at 0.6 × k.
            r._swellK = Mathf.Clamp01(k);
            r._glowFlare = true;
            r._act = Act.Slam;        // gathering a swell reads as his slam
            Flare(r.Feet + Vector3.up * 1.2f, 0.6f * r._swellK, 3f);
        }
        public static void StreetGone()
        {
            SwingRival r = _live;
            if (r == null || r._tw == null || !r._tw.street) return;
            // Clears the swell and the glow and sets the Gone beat. TowerThink treats Gone as
            // seated, so he rests and stops counting as engaged.
            r._swellK = 0f;
            r._glowFlare = false;
            r._pour = 0f;
            r.FadeFlare(r.Feet + Vector3.up * 1.2f, 3f);
            r._twAt = Tw.Gone;
            r._twT = 1f;
            r._between = false;
            r._betweenTillDown = false;
            r._engagedSince = -1f;
            TwSay("into the light over the street: the elephant");
        }
        // Set his health as a share in [0.02, 1] of his most, kept above
        // the floor.
        public static void StreetHealth01(float share)
        {
            SwingRival r = _live;
            if (r == null || r._tw == null || !r._tw.street) return;
            // The share is clamped first, so 0 gives 2 % of VillainMax. TowerKeep may then lift it
            // further, to the floor.
            r.health = Mathf.Clamp(share, 0.02f, 1f) * r.VillainMax;
            r.TowerKeep();
            // In a giant form `_formHurt` is synced to the new health.
            if (r._giant != Giant.None) r._formHurt = r.health;
        }

        // ================================================================
        //  THE TOWER: a spray duel, a brawl, a last beat. While tw !=
        //  null a health floor holds (TowerKeep).
        // ================================================================
        private bool Fielded => _tw != null || (rivalEnabled && !SwingSaveGame.InStory);
        // Hidden away or gone: the orchestrators stand aside entirely.
        private bool TowerHides
            => _tw != null && (_twAt == Tw.Hidden || _twAt == Tw.Gone);
        // A tower/street beat in the log.
        private static void TwSay(string s)
        {
            // The prefix depends on whether the live instance holds a street set.
            Debug.Log("[SWING] rival · " + (_live != null && _live._tw != null && _live._tw.street
                ? "the street: " : "the tower: ") + s);
        }

        // Dress for this climb: 1 or 2; a change re-skins. Nothing
        // changes while he is active and in view.
        public static void TowerDress(int man)
        {
            SwingRival r = _live;
            // Dressing needs a built rig.
            if (r == null || r._rig == null || !r._rig.RigBuilt) return;
            man = Mathf.Clamp(man, 1, 2);
            // Nothing to do when he already wears that dress with no change pending, or when that
            // same change is already under way.
            if (r._dressedAs == man && r._dressing == null) return;
            if (r._dressing != null && r._dressingAs == man) return;
            // No re-skin while his root is active and SwingJobUnseen.Seen reports his feet in
            // view.
            if (r._root != null && r._root.gameObject.activeInHierarchy && SwingJobUnseen.Seen(r.Feet)) return;
            VillainMan = man;
            r.StartDressing();
        }
        // Take him for the tower; false when he can't be taken.
        public static bool TowerTake(TowerSet set, Vector3 feet, Vector3 face)
        {
            SwingRival r = _live;
            // Taking needs a live instance, a set, a root and a built rig; it reports false
            // otherwise.
            if (r == null || set == null || r._root == null || r._rig == null || !r._rig.RigBuilt)
                return false;
            r.TakeForTower(set, feet, face);
            return true;
        }
        // Show him in the light on a perch. stoop is how much of the
        // climbing squash he carries.
        public static void TowerShow(float stoop)
        {
            SwingRival r = _live;
            // Showing only works from Hidden. Hold keeps him at rest, and TowerThink stamps him
            // engaged on every step.
            if (r == null || r._tw == null || r._twAt != Tw.Hidden) return;
            r._twAt = Tw.Hold;
            r._twT = 0f;
            r._towerStoop = Mathf.Clamp01(stoop);
            r._unswell = 1f;
            r._engagedSince = Time.time;
            r.FadeFlare(r.Feet + Vector3.up * 1.2f, 3f);
            TwSay("shown in the light, on the crown's edge");
        }
        public static void TowerStoop(float k)
        {
            SwingRival r = _live;
            if (r != null && r._tw != null) r._towerStoop = Mathf.Clamp01(k);
        }
        public static void TowerGo()
        {
            SwingRival r = _live;
            if (r == null || r._tw == null) return;
            // Shows him first if he is still hidden.
            if (r._twAt == Tw.Hidden) TowerShow(0f);
            r._towerStoop = 0f;            // he stands up for his round
            // `_twHealth0` is the baseline for hurtEnds, so damage taken before the round starts
            // does not count toward ending it.
            r._twHealth0 = r.health;
            r._engagedSince = Time.time;
            r.TwBreath(0.6f);
            TwSay("his round begins (" + r._tw.sprays + " sprays, or "
                  + Mathf.RoundToInt(r._tw.hurtEnds * 100f) + " % of him taken)");
        }
        public static void TowerEnd()
        {
            SwingRival r = _live;
            // Not during Gone or Swell. Setting `_twSprays` to the full count makes RoundOver
            // true, so once the 0.1 s breath elapses StepBreath calls BeginToTurn.
            if (r != null && r._tw != null && r._twAt != Tw.Gone && r._twAt != Tw.Swell)
            {
                r._twSprays = r._tw.sprays;   // the round ends early
                r.TwBreath(0.1f);
            }
        }
        // Where he went into the light, while he is gone.
        public static bool TowerGone(out Vector3 at)
        {
            // The out value is set to zero before any return.
            at = Vector3.zero;
            SwingRival r = _live;
            if (r == null || r._tw == null || r._twAt != Tw.Gone) return false;
            at = r.Feet;
            return true;
        }
        // His head while he is out on the tower.
        public static bool TowerOut(out Vector3 head)
        {
            head = Vector3.zero;
            SwingRival r = _live;
            if (r == null || r._tw == null || r.TowerHides) return false;
            // Uses the head bone when the rig has one, else a point 1.7 above his feet.
            head = r._rig != null && r._rig.BoneHead != null
                ? r._rig.BoneHead.position
                : r.Feet + Vector3.up * 1.7f;
            return true;
        }
        // How much of the hurt day has been taken this climb: 0 at a fresh
        // climb, 1 once he has taken `hurtEnds` fraction of his health.
        public static float TowerHurt01
        {
            get
            {
                SwingRival r = _live;
                if (r == null || r._tw == null || r._tw.hurtEnds <= 0f) return 0f;
                // With VillainMax 100 and hurtEnds 0.4, falling from 100 to 80 gives 20 / 40 =
                // 0.5. Healing above the baseline clamps to 0.
                return Mathf.Clamp01((r._twHealth0 - r.health) / (r.VillainMax * r._tw.hurtEnds));
            }
        }

        public static void TowerLet()
        {
            SwingRival r = _live;
            if (r == null || r._tw == null) return;
            // `_tw` is cleared first, which switches off TowerKeep's floor and every tower check
            // that needs a set.
            r._tw = null;
            r._twAt = Tw.Hidden;
            r.SwingOff();
            if (r._move != Move.None) r.EndMove(true);
            r._brawl = false;
            r._swellK = 0f;
            r._unswell = 0f;
            r._towerStoop = 0f;
            r._glowFlare = false;
            r._pour = 0f;
            // Away: out of the fight and off the board.
            r._away = true;
            r._walkingOff = false;
            // His root is deactivated and VillainAway is told, and he is dropped as a combat-web
            // target.
            if (r._root != null) r._root.gameObject.SetActive(false);
            r.VillainAway("THE TOWER let him go", true);
            SwingCombatWeb.ClearTarget(r);
            TwSay("let go: away, out of his sight");
        }
        // Fresh approach onto the crown's top, facing `face`, hidden
        // until shown.
        private void TakeForTower(TowerSet set, Vector3 feet, Vector3 face)
        {
            _devouredT = 0f;
            _takenT = 0f;
            _respawnNear = false;
            _walkingOff = false;
            // VillainAway runs its teardown first; `_away` is then cleared and BackAtArena called,
            // so he stays on the board for the climb.
            VillainAway("THE TOWER takes him", true);
            SwingOff();
            _away = false;
            BackAtArena();

            _tw = set;
            _twAt = Tw.Hidden;
            _twT = 0f;

            VillainMan = Mathf.Clamp(set.man, 1, 2);
            // A needed dress change is applied at once rather than through StartDressing, and any
            // pending change is dropped. If Apply throws, it is logged and the dress fields are
            // still marked done.
            if (_dressedAs != VillainMan || _dressing != null)
            {
                try { SwingCharacterSkin.Apply(_rig, SwingFinalVillain.LookOf((SwingFinalVillain.Who)VillainMan)); }
                catch (Exception ex) { Debug.LogException(ex); }
                _dressing = null;
                _dressedAs = VillainMan;
                _dressingAs = VillainMan;
                _hiddenDress = false;
            }

            // `pos` holds the feet scaled by U, while `_mp` keeps the unscaled feet for flight.
            pos = feet * U;
            vel = Vector3.zero;
            grounded = true;
            _move = Move.None;
            _mp = feet;
            _mv = Vector3.zero;
            mode = "approach";
            hitT = 0f;
            punchT = 0f;
            staggerT = 0f;
            ragdollT = 0f;
            getupT = 0f;
            ragdollFall = 0f;
            cd = 0f;
            Vector3 to = face - feet;
            to.y = 0f;
            // Facing is the flat direction toward `face`, kept unchanged when that direction is
            // nearly zero.
            if (to.sqrMagnitude > 1e-4f) facing = Mathf.Atan2(to.x, to.z);
            _act = Act.Rest;
            _actT = 0f;
            _step = 0;
            _brawl = false;
            _glowFlare = false;
            _pour = 0f;
            _swellK = 0f;
            _twSprays = 0;
            _twBeat = 0;
            _twPerch = -1;
            _twDive = false;
            _twClimbing = false;
            _towerStoop = 0f;
            // The baseline for hurtEnds is his health at the moment he is taken.
            _twHealth0 = health;
            // The bearing is in degrees around `set.mid`, measured like the facing (0 along +z),
            // and seeds the circle flight. `_twSpin` picks a random turning direction.
            _twBearing = Mathf.Atan2(feet.x - set.mid.x, feet.z - set.mid.z) * Mathf.Rad2Deg;
            _twSpin = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            _engagedSince = -1f;
            _lastEngaged = Time.time;

            // The root stays inactive while he is in the Hidden beat.
            _root.gameObject.SetActive(false);
            TwSay("taken for the crown: " + VillainName + " at " + feet.ToString("0")
                  + ", " + set.perches.Count + " perches round it");
        }

        // Health floor while tw != null.
        private void TowerKeep()
        {
            // Lifts health back to KeepFloor while a set is held, so tower or street damage cannot
            // bring him below it.
            if (_tw != null && health < KeepFloor) health = KeepFloor;
        }
        private float KeepFloor
        {
            get
            {
                if (_tw == null) return 0f;
                // The floor is 15 % of VillainMax, or 0.6 × endBelow when that is lower. With
                // endBelow 0.2 the floor is 12 %, below the 20 % line, so HurtEnough can still
                // trigger; with endBelow 0.3 it stays at 15 %.
                float f = _tw.endBelow > 0f ? Mathf.Min(0.15f, 0.6f * _tw.endBelow) : 0.15f;
                return VillainMax * f;
            }
        }

        // One step of the tower/street bout.
        private void TowerThink(float dt)
        {
            // Dereferences `_tw` throughout, so it must only run while a set is held.
            float now = Time.time;
            _twT += dt;

            _summonAsked = false;
            // FoeMost is 5 on tracks and StreetMost clamped to 1–16 on a street. Otherwise it is
            // VillainAnimals times a factor running from 0.75 at Hard 0.5 to 1.25 at Hard 2,
            // clamped to 2–60. With 20 animals at Hard 1.25 the factor is 1.0, giving 20.
            SwingApexBeasts.FoeMost = _tw.onTracks ? 5
                : _tw.street ? Mathf.Clamp(StreetMost, 1, 16)
                : Mathf.Clamp(Mathf.RoundToInt(VillainAnimals
                    * Mathf.Lerp(0.75f, 1.25f, (Hard - 0.5f) / 1.5f)), 2, 60);
            SwingApexBeasts.FoeWounds = Hard;
            SwingApexBeasts.FoeAbout = true;
            float f0 = health / VillainMax;
            // The phase falls by thirds of health: above 66 % is 1, above 33 % is 2, otherwise 3.
            _phase = f0 > 0.66f ? 1 : (f0 > 0.33f ? 2 : 3);

            // The seated beats.
            if (_twAt == Tw.Last || _twAt == Tw.Rise) { StepLast(); return; }
            // In Hidden, Gone and Hold he only stands at rest. The engaged clock is kept current
            // during Hold and reset to -1 otherwise, so it restarts when a live beat begins.
            if (_twAt == Tw.Hidden || _twAt == Tw.Gone || _twAt == Tw.Hold) { vel.x = vel.z = 0f; _brawl = false; _act = Act.Rest; _engagedSince = (_twAt == Tw.Hold) ? now : -1f; return; }
            _lastEngaged = now;
            if (_engagedSince < 0f) _engagedSince = now;

            // While the player is down, nothing is started.
            if (SwingPlayerDamage.Dead)
            {
                // While the player is dead nothing starts, and a flyer just holds at his current
                // point.
                _brawl = false;
                _glowFlare = false;
                _pour = 0f;
                if (_move == Move.Fly) { _flyTo = _mp; _flySpeed = 2f; }
                return;
            }

            Vector3 me = Feet, him = Him;
            // `d` is the horizontal distance to the player and `dy` the height difference.
            float d = Flat(him - me);
            float dy = him.y - me.y;

            // The brawl close-in.
            if (_twAt != Tw.Swell && _twAt != Tw.ToTurn && grounded && _move == Move.None
                && !_tw.onTracks && !_brawl && d < 3.2f && Mathf.Abs(dy) < 1.5f
                && now > _twBrawlUntil + 2.5f)
            {
                // A brawl needs him grounded and unmoving, the player within 3.2 flat and 1.5
                // vertical, no tracks, no Swell or ToTurn beat, and 2.5 s past the last brawl's
                // scheduled end. Since that end is start + 3.5, brawls begin at least 6 s apart.
                _brawl = true;
                _twBrawlUntil = now + 3.5f;
                _act = Act.Brawl;
                _glowFlare = false;
                _pour = 0f;
                BrawlTell();
                TwSay("he's on him: his hands");
            }
            if (_brawl)
            {
                // The brawl ends on its timeout, when the player is beyond 5.5 flat or 2 vertical,
                // or when any move starts. The wider exit range than the 3.2 entry keeps it from
                // flickering. While brawling, every step returns here.
                if (now > _twBrawlUntil || d > 5.5f || Mathf.Abs(dy) > 2f || _move != Move.None)
                {
                    _brawl = false;
                    _act = Act.Rest;
                    TwBreath(0.3f);
                }
                return;
            }

            // Hurt enough: turn to his last stand.
            if (_twAt != Tw.ToTurn && _twAt != Tw.Swell
                && _move != Move.Leap && _move != Move.Climb && _move != Move.Dive
                && HurtEnough)
            {
                // Leap, climb and dive are let finish before the turn to the last stand begins.
                BeginToTurn();
                return;
            }

            // Hidden, Gone, Hold, Last and Rise were handled above; other beats not listed do
            // nothing here.
            switch (_twAt)
            {
                case Tw.Breath:  StepBreath(); break;
                case Tw.Go:      StepGo(dt, d); break;
                case Tw.Perched: StepPerched(d, dy); break;
                case Tw.Tell:    StepTell(); break;
                case Tw.Pour:    StepPour(dt, d); break;
                case Tw.ToTurn:  StepToTurn(dt); break;
                case Tw.Swell:   StepSwell(); break;
            }
        }

        // Settle for a while, then pick the next beat.
        private void TwBreath(float secs)
        {
            _twAt = Tw.Breath;
            _twT = 0f;
            // The wait is floored at 0.1 s. The hold spot is taken now, for HoldAir's bob.
            _twWait = Mathf.Max(0.1f, secs);
            _twHoldAt = (_move == Move.Fly) ? _mp : Feet;
            _glowFlare = false;
            _pour = 0f;
            _act = (_move == Move.Fly) ? Act.Fly : Act.Rest;
        }

        /// <summary>
        /// The round is over once the set's spray count is reached or HurtEnough holds.
        /// </summary>
        private bool RoundOver => _tw != null && (_twSprays >= _tw.sprays || HurtEnough);
        /// <summary>
        /// On tracks at least one spray must land first. It then needs either a drop of hurtEnds ×
        /// VillainMax since the baseline, or health at the endBelow line plus 0.01 slack. With
        /// VillainMax 100 and endBelow 0.25 that line is 25.01.
        /// </summary>
        private bool HurtEnough
            => _tw != null
               && (!_tw.onTracks || _twSprays > 0)
               && ((_tw.hurtEnds > 0f && (_twHealth0 - health) >= VillainMax * _tw.hurtEnds)
                   || (_tw.endBelow > 0f && health <= VillainMax * _tw.endBelow + 0.01f));

        private void StepBreath()
        {
            // `_twT` keeps growing during these moves, so a wait that elapses mid-move lets the
            // next beat start right after the move ends.
            if (_move == Move.Leap || _move == Move.Climb || _move == Move.Dive) return;
            if (_move == Move.Fly) { _flyTo = HoldAir(); _flySpeed = 3f; } else { vel.x = vel.z = 0f; }
            if (_twT < _twWait) return;
            if (RoundOver) { BeginToTurn(); return; }
            NextBeat();
        }

        private void NextBeat()
        {
            // On tracks every beat is a Tell.
            if (_tw.onTracks) { _twAt = Tw.Tell; _twT = 0f; return; }   // spray the deck at his feet
            // The beats cycle on `_twBeat`: 0 circle, 1 perch, 2 face, 3 shoulder hover. The first
            // beat after TakeForTower is always the circle, and a failed perch or face falls
            // through to the circle.
            int idx = _twBeat++ % 4;
            Vector3 him = Him;
            switch (idx)
            {
                case 1:     // a perch
                    int pick = PickPerch(him);
                    if (pick < 0) break;
                    _twPerch = pick;
                    TowerReposition(_tw.perches[pick], false);
                    TwSay("to a perch (" + HowName + "), " + Flat(_tw.perches[pick] - Feet).ToString("0") + " m");
                    return;
                case 2:     // a face of the tower / his span
                    bool hasFace = _tw.street ? StreetFace(him) : FindFace(him);
                    if (!hasFace) break;
                    GoFace();
                    return;
                case 3:     // the hover off his shoulder
                    GoAir(false, true);
                    TwSay("up into the hover off his shoulder");
                    return;
            }
            // The circle (also when there is no perch or face).
            _twBearing += _twSpin * UnityEngine.Random.Range(100f, 140f);
            if (UnityEngine.Random.value < 0.25f) _twSpin = -_twSpin;
            // On a street GoAir gets circle = false, so he takes a plain hover instead of the
            // ring.
            GoAir(!_tw.street, false);
            TwSay(_tw.street ? "up and along the street to a new spot" : "up into a circling flight round the crown");
        }

        /// <summary>
        /// `_twHow` 4 reads as a leap and 5 as a swing; every other value, including 0, 1 and 3,
        /// reads as a flight.
        /// </summary>
        private string HowName => _twHow == 4 ? "a leap" : _twHow == 5 ? "a swing" : "a flight";

        // A move by swing, for a target at least 12 m away when he may
        // swing.
        private bool TowerSwing(Vector3 to, bool air)
        {
            // A swing is refused for an air target, when MaySwing is false, when Down, in a giant
            // form, in water, or for targets under 12 m flat.
            if (air || !MaySwing || Down || _giant != Giant.None
                || SwingSwim.Wet || Flat(to - Feet) < 12f) return false;
            _swingChase = false;
            _swingGoal = to;
            _swingLeap = true;
            // When StartSwing declines, false tells TowerReposition to try a leap or flight
            // instead.
            if (!StartSwing(to)) return false;
            _act = Act.Swing;
            return true;
        }

        // Settle on a spray spot (or take up the hover): a perch gets a swing
        // first, then a leap when the way is clear, the flight otherwise.
        private void TowerReposition(Vector3 to, bool air)
        {
            _twTo = to;
            _twAir = air;
            _twAt = Tw.Go;
            _twT = 0f;
            _twClimbing = false;
            _twDive = false;
            // The order tried is a swing (how 5), then a leap (how 4), then a flight: 0 for a
            // hover, 3 for a landing.
            if (TowerSwing(to, air)) { _twHow = 5; return; }
            Vector3 me = Feet;
            float flat = Flat(to - me);
            // A leap needs him grounded and unmoving, a flat gap of 2–75, a rise of at most 2.5
            // and a drop under 90, plus a clear arc.
            if (!air && grounded && _move == Move.None && flat > 2f && flat <= 75f
                && to.y - me.y <= 2.5f && to.y - me.y > -90f && LeapClear(me, to, LeapApex(flat, to.y - me.y)))
            {
                _twHow = 4;
                // Leap time is 0.6 + 0.03 × gap + sqrt(drop) × MostOfHim, clamped to 0.8–2.4 s. A
                // 20 m level leap takes 1.2 s.
                float lt = Mathf.Clamp(0.6f + flat * 0.03f
                                       + Mathf.Sqrt(Mathf.Max(0f, me.y - to.y)) * MostOfHim,
                                       0.8f, 2.4f);
                LeapTo(to, LeapApex(flat, to.y - me.y), lt, false);
                _lSoft = true;
                _act = Act.Rest;
            }
            else
            {
                _twHow = air ? 0 : 3;
                Fly();
            }
        }

        private static float LeapApex(float gap, float rise)
            => 2.5f + gap * 0.1f + Mathf.Max(0f, rise);

        private static bool LeapClear(Vector3 a, Vector3 b, float apex)
        {
            // The arc is checked as two line segments from 1.5 above each end to a point 1.2 above
            // the apex over the midpoint. Trigger colliders are ignored, and any hit rejects the
            // leap.
            Vector3 h = Vector3.Lerp(a, b, 0.5f) + Vector3.up * (apex + 1.2f);
            int m = UnityEngine.Physics.DefaultRaycastLayers;
            return !UnityEngine.Physics.Linecast(a + Vector3.up * 1.5f, h, m, QueryTriggerInteraction.Ignore)
                   && !UnityEngine.Physics.Linecast(h, b + Vector3.up * 1.5f, m, QueryTriggerInteraction.Ignore);
        }

        private void Fly()
        {
            if (_move != Move.Fly)
            {
                // Position and velocity are seeded only when flight begins, so calling Fly
                // mid-flight keeps the current flight state.
                _mp = Feet;
                _mv = new Vector3(vel.x, 0f, vel.z) / U;
                _move = Move.Fly;
                SwingSfx.Scene("whoosh", Feet, 1f, WalkOffSpeed, 22000f);
            }
            _act = Act.Fly;
        }

        private void GoAir(bool circle, bool shoulder)
        {
            _twAt = Tw.Go;
            _twT = 0f;
            _twAir = true;
            _twClimbing = false;
            // `_twHow` 1 flies the ring circle and 0 the spray hover; `_twDive` marks the shoulder
            // hover for SprayHover.
            _twHow = circle ? 1 : 0;
            _twDive = shoulder;
            Fly();
        }

        // The hover target for a spray: over his shoulder, else on the
        // ring at the current bearing, kept between 9 and 20 m of him.
        private Vector3 SprayHover(Vector3 him, bool shoulder)
        {
            // Off the shoulder, the ring point is kept 9–20 m flat from the player. A ring point
            // 25 m away is pulled in to 20, and one 5 m away pushed out to 9. Height is max(player
            // y, deck) + 10 with a 1.2 bob.
            if (_tw.street) return StreetHover(him, shoulder);
            if (shoulder) return Hover(him);
            Vector3 mid = _tw.mid;
            Vector3 dir = Quaternion.Euler(0f, _twBearing, 0f) * Vector3.forward;
            Vector3 p = mid + dir * _tw.ringR;
            Vector3 off = p - him;
            off.y = 0f;
            if (off.magnitude > 20f) p = him + off.normalized * 20f;
            else if (off.magnitude < 9f) p = him + (off.sqrMagnitude > 0.01f ? off.normalized : dir) * 9f;
            p.y = Mathf.Max(him.y, _tw.deck) + 10f + 1.2f * Mathf.Sin(Time.time * 0.6f);
            return p;
        }

        // Each frame of the ring flight: a point a little further round
        // the ring towards the bearing.
        private Vector3 RingCarrot(out bool there)
        {
            Vector3 mid = _tw.mid;
            // Each carrot steps at most 32° from his current bearing toward `_twBearing`. At 100°
            // off, the carrot sits 32° ahead. "There" means within 18°.
            float b = Mathf.Atan2(_mp.x - mid.x, _mp.z - mid.z) * Mathf.Rad2Deg;
            float delta = Mathf.DeltaAngle(b, _twBearing);
            there = Mathf.Abs(delta) < 18f;
            float step = Mathf.Sign(delta) * Mathf.Min(Mathf.Abs(delta), 32f);
            Vector3 dir = Quaternion.Euler(0f, b + step, 0f) * Vector3.forward;
            Vector3 p = mid + dir * _tw.ringR;
            p.y = _tw.deck + WalkOffSpeed;
            return p;
        }

        // A hover bob about the hold spot.
        private Vector3 HoldAir()
            => _twHoldAt + Vector3.up * (FadeFor * Mathf.Sin(Time.time * 1.7f));

        private void StepGo(float dt, float d)
        {
            // Dispatches on `_twHow`. A swing is judged once the move is over and at least 0.3 s
            // has passed; it arrives within 5 flat and 3 vertical.
            if (_twHow == 5)
            {
                if (_move != Move.None || _twT < 0.3f) return;   // still moving
                if (Flat(Feet - _twTo) < 5f && Mathf.Abs(Feet.y - _twTo.y) < 3f) Arrived();
                else TwBreath(FadeFor);           // set down short: look out and go again
                return;
            }
            if (_twHow == 4)
            {
                // A leap is judged once he is back at Move.None, arriving within 4 flat and 3
                // vertical.
                if (_move == Move.Leap) return;
                if (_move == Move.None)
                {
                    if (Flat(Feet - _twTo) < 4f && Mathf.Abs(Feet.y - _twTo.y) < 3f) Arrived();
                    else TwBreath(0.5f);          // bounced short: look out, then go again
                }
                return;
            }
            if (_twHow == 2) { StepFace(dt); return; }
            // For the flight modes, having stopped flying leads to a breath; any other move is
            // waited out.
            if (_move != Move.Fly)
            {
                if (_move == Move.None) TwBreath(FadeFor);
                return;
            }
            _act = Act.Fly;
            if (_twHow == 1)
            {
                // The circle: done once near the bearing, or after 9 s.
                Vector3 carrot = RingCarrot(out bool there);
                _flyTo = carrot;
                _flySpeed = WalkOffSpeed;
                // After the circle, `_twHow` becomes 0, so the following steps fly to the spray
                // hover.
                if (there || _twT > 9f) { _twHow = 0; _twT = 0f; }
            }
            else if (_twHow == 3)
            {
                Vector3 land = _twTo + Vector3.up * 1.4f;
                _flyTo = land;
                _flySpeed = 13f;
                // He lands once within 1.3 of a point 1.4 above the target, and gives up after 10
                // s for another spot.
                if (Vector3.Distance(_mp, land) < 1.3f) { Land(false); Arrived(); }
                else if (_twT > 10f) TwBreath(0.3f);      // can't land there: another spot
            }
            else
            {
                _flyTo = SprayHover(Him, _twDive);
                _flySpeed = 12f;
                // Reaching within 2.5 of the hover, or 6 s passing, starts the Tell regardless,
                // held at his current flight position.
                if (Vector3.Distance(_mp, _flyTo) < 2.5f || _twT > 6f)
                {
                    _twAt = Tw.Tell;
                    _twT = 0f;
                    _twHoldAt = _mp;
                }
            }
        }

        private void Arrived()
        {
            _twAt = Tw.Perched;
            _twT = 0f;
            _act = Act.Rest;
            vel.x = vel.z = 0f;
        }

        private void StepPerched(float d, float dy)
        {
            vel.x = vel.z = 0f;
            // He settles for 0.35 s. A Tell follows only with the player 4–27 flat and within 22
            // vertical and not over a drop; otherwise he takes to the hover.
            if (_twT < 0.35f) return;
            if (d > 4f && d < 27f && Mathf.Abs(dy) < 22f
                && !OverADrop(Him))
            {
                _twAt = Tw.Tell;
                _twT = 0f;
                _twHoldAt = Feet;
            }
            else
            {
                GoAir(false, false);
            }
        }
    }
}
