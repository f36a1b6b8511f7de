/*
 * Runs the prisoner-bus job from the cage to the street. CageAll fills the cage slots: slot 0
 * becomes the man, and the other slots become the prisoners. StepCage keeps them pinned to the bus
 * each frame. StepGuards unloads the guards from each rig and calls GuardsDown once none are left.
 * StepBackDoor, OpenCage, StepManOut and ManOut then walk the man out when the player reaches the
 * rear door. LineUp, Scatter, StepLeaving and Run handle the other prisoners. Most of these share
 * the door targets, the _man/_rest/_line/_running lists and the _t clock, so the Step methods rely
 * on those being set by the stage changes before them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBus : MonoBehaviour
    {
        /// <summary>
        /// Puts an opponent on a rig and clears any leftover dismount, return and army-target
        /// state, so it rides as a passenger until StepOut releases it. A null opponent or rig
        /// leaves everything unchanged.
        /// </summary>
        static void Aboard(SwingOpponent o, SwingJobBus.Rig r)
        {
            if (o == null || r == null) return;
            r.aboard.Add(o);
            o.vanPassenger = true;
            o.dismount = false;
            o.armyGo = null;
            o.returning = false;
        }
        /// <summary>
        /// Rebuilds the cage crew for a new run and reuses surviving actors where it can. The old
        /// man first goes back into _ready[0] and the prisoners into _ready[k+1]. Down or surplus
        /// actors are destroyed. Every empty slot is then built, and the slots are handed out
        /// again.
        /// </summary>
        void CageAll()
        {
            // Newly made actors start 40 below the route anchor, out of sight, until StepCage
            // places them.
            var rest = _a + Vector3.down * 40f;
            // A prebuilt man made for a different side than _side0 cannot be reused, so it is
            // thrown away.
            if (_readyFor != _side0 && _ready[0] != null)
            {
                Destroy(_ready[0].gameObject);
                _ready[0] = null;
            }
            // A man who is down, or disabled without being hidden by the cage (ghost), is not kept
            // for reuse.
            if (_man != null && (_man.Down
                || (!_man.isActiveAndEnabled && !_man.ghost)))
            {
                Destroy(_man.gameObject);
                _man = null;
            }
            if (_man != null && _ready[0] == null)
            {
                _ready[0] = _man;
                _man = null;
            }
            else if (_man != null)
            {
                Destroy(_man.gameObject);
                _man = null;
            }
            for (var k = 0; k < _rest.Count; k++)
            {
                var self = _rest[k];
                // _rest[k] lives in cage slot k+1, because slot 0 is always the man.
                var slot = k + 1;
                if (self == null) continue;
                if (self.Down)
                {
                    Destroy(self.gameObject);
                    continue;
                }
                if (_ready[slot] == null) _ready[slot] = self;
                else Destroy(self.gameObject);
            }
            // Downed line members that also sit in _rest were already handled above, so only the
            // others are destroyed here.
            foreach (var f in _line) if (f != null && f.Down && !_rest.Contains(f))
                Destroy(f.gameObject);
            _rest.Clear();
            _restSlot.Clear();
            _line.Clear();
            _running.Clear();
            // Counts the actors that had to be built now instead of ahead of time; it is only used
            // for the note at the end.
            var made = 0;
            for (var slot = 0; slot < CageCount; slot++)
            {
                if (_ready[slot] == null)
                {
                    _ready[slot] = MakeCaged(slot, Hero, rest);
                    made++;
                }
                var self = _ready[slot];
                _ready[slot] = null;
                self.gameObject.SetActive(true);
                self.keepHeight = true;
                self.HandsUp(false, 0.1f);
                if (slot == 0) _man = self;
                else
                {
                    _rest.Add(self);
                    // SlotOf maps the crew slot to the cage place index that InCage uses for this
                    // actor.
                    _restSlot.Add(SlotOf(slot));
                }
            }
            _readyFor = _side0;
            _manOut = _manWalk = _manOnStreet = false;
            _restInCage = true;
            // A far-off last position makes the StepCage call below see the bus as moved, so every
            // caged actor gets placed at once.
            _lastBusAt = new Vector3(1e6f, 0f, 0f);
            StepCage();
            if (made > 0)
                SwingJobs.Note($"{made} of the cage weren't made ahead");
        }
        /// <summary>
        /// Pins the man and the prisoners to their cage places on the bus. It moves them only when
        /// the bus has shifted, and hides them all while the bus is missing, inactive or tipped
        /// over.
        /// </summary>
        void StepCage()
        {
            if (_bus == null || _bus.root == null || _busRig == null) return;
            var van = _bus.van;
            // The bus counts as upright when its up axis is within about 32 degrees of vertical
            // (up.y > 0.85). A bus on its side hides the cage.
            var aKerb = _bus.root.up.y > 0.85f;
            var show = van != null && aKerb
                && _bus.root.gameObject.activeInHierarchy;
            // A squared distance of 0.0001 is a 1 cm move. Either that or a turn larger than
            // PrepareGap degrees triggers a re-place.
            var moved = (_bus.root.position - _lastBusAt).sqrMagnitude
                > 0.0001f
                || Quaternion.Angle(_bus.root.rotation, _lastBusRot)
                > PrepareGap;
            if (moved)
            {
                _lastBusAt = _bus.root.position;
                _lastBusRot = _bus.root.rotation;
            }
            var yaw = _bus.root.eulerAngles.y;
            // The man always uses cage place 4, and only while he is neither walking out nor
            // already out.
            if (_man != null && !_manOut && !_manWalk)
                InCage(_man, 4, show, moved, yaw);
            // Once LineUp or Scatter clears _restInCage, the prisoners are no longer pinned to the
            // bus.
            if (!_restInCage) return;
            for (var k = 0; k < _rest.Count; k++)
                InCage(_rest[k], _restSlot[k], show, moved, yaw);
        }
        /// <summary>
        /// Keeps one caged actor in step with the bus. The ghost flag records whether the actor is
        /// hidden, so Show is called only when that state changes.
        /// </summary>
        void InCage(SwingActor a, int slot, bool show, bool moved,
            float yaw)
        {
            if (a == null) return;
            if (a.Down)
            {
                if (!a.ghost)
                {
                    a.Show(false);
                    a.ghost = true;
                }
                return;
            }
            if (!show)
            {
                if (!a.ghost)
                {
                    a.Show(false);
                    a.ghost = true;
                }
                return;
            }
            if (a.ghost)
            {
                a.Show(true);
                a.ghost = false;
                // An actor that was hidden may be out of place, so it is placed again even if the
                // bus has not moved.
                moved = true;
            }
            // The prisoners are always shotproof in the cage. The man is shotproof there only
            // while _manBare is false.
            a.shotproof = a != _man || !_manBare;
            if (moved)
                a.Place(SwingJobBusBody.World(_bus,
                    SwingJobBusBody.CagePlace(slot)), yaw);
        }
        /// <summary>
        /// Turns a bus-local offset into a street-level world point. It uses the bus heading
        /// flattened to the ground, so pitch and roll are ignored. For example, (0,0,-6.2) is 6.2
        /// behind the bus on the street. The result's height is the street height plus local.y, not
        /// a height relative to the bus.
        /// </summary>
        Vector3 BusFlat(Vector3 local)
        {
            if (_bus == null || _bus.root == null) return local;
            var f = _bus.root.forward;
            f.y = 0f;
            // A bus pointing almost straight up or down has no usable heading, so the route
            // direction _fwd is used instead.
            if (f.sqrMagnitude < 0.0001f) f = _fwd;
            var r = Quaternion.LookRotation(f.normalized, Vector3.up);
            var at = _bus.root.position
                + r * new Vector3(local.x, 0f, local.z);
            at.y = Street(at) + local.y;
            return at;
        }
        /// <summary>
        /// Falls back to the route's yaw when there is no bus.
        /// </summary>
        float BusYaw => _bus != null && _bus.root != null
            ? _bus.root.eulerAngles.y : RouteYaw;

        /// <summary>
        /// Moves every door toward its target by a fixed rate each frame. The bus's front, rear and
        /// gate fractions run from 0 to 1 at DoorRate per second. Car doors run at RestRingR per
        /// second and open to 68 degrees.
        /// </summary>
        void StepDoors(float dt)
        {
            if (_bus != null)
            {
                var f = Mathf.MoveTowards(
                    _frontOpen, _frontTo, DoorRate * dt);
                var r = Mathf.MoveTowards(
                    _rearOpen, _rearTo, DoorRate * dt);
                var g = Mathf.MoveTowards(
                    _gateOpen, _gateTo, DoorRate * dt);
                // The bus body is only told about a door when its fraction actually changed this
                // frame.
                if (f != _frontOpen)
                {
                    _frontOpen = f;
                    SwingJobBusBody.Front(_bus, f);
                }
                if (r != _rearOpen)
                {
                    _rearOpen = r;
                    SwingJobBusBody.Rear(_bus, r);
                }
                if (g != _gateOpen)
                {
                    _gateOpen = g;
                    SwingJobBusBody.Gate(_bus, g);
                }
            }
            foreach (var r in Rigs())
            {
                if (r.isBus || r.car == null || r.car.root == null)
                    continue;
                // For ordinary cars, the left door (side -1) opens for the first man out and the
                // right door (side 1) for the second.
                var want0 = r.outN >= 1 ? 1f : 0f;
                var want1 = r.outN >= 2 ? 1f : 0f;
                // In Hero runs, every man leaves by the right door (matching StepOut), so the left
                // door stays shut. The right door opens with the first man out.
                if (Hero)
                {
                    want0 = 0f;
                    want1 = r.outN >= 1 ? 1f : 0f;
                }
                if (r.door0 != want0)
                {
                    r.door0 = Mathf.MoveTowards(
                        r.door0, want0, RestRingR * dt);
                    SwingFidelityCar.SetFrontDoorOpen(r.car, -1f,
                        68f * r.door0);
                }
                if (r.door1 != want1)
                {
                    r.door1 = Mathf.MoveTowards(
                        r.door1, want1, RestRingR * dt);
                    SwingFidelityCar.SetFrontDoorOpen(r.car, 1f,
                        68f * r.door1);
                }
            }
        }
        /// <summary>
        /// Counts the guards still in the fight. This covers men still aboard rigs that are not
        /// gone, plus the living men of each hand unit that exists, plus RaidersAboard(true). A
        /// unit index below zero means that unit is not in play.
        /// </summary>
        int GuardsLeft
        {
            get
            {
                var n = 0;
                foreach (var r in Rigs())
                    if (!Gone(r))
                        n += Mathf.Max(0, r.aboard.Count - r.outN);
                n += (_uSwat >= 0 ? _hands.Living(_uSwat) : 0)
                    + (_uCops >= 0 ? _hands.Living(_uCops) : 0)
                    + RaidersAboard(true);
                return n
                    + (_uGuards >= 0 ? _hands.Living(_uGuards) : 0)
                    + (_uOfficers >= 0 ? _hands.Living(_uOfficers) : 0);
            }
        }
        /// <summary>
        /// A car rig is gone once its car root is missing or inactive. The bus rig is gone once the
        /// bus, its root or an initialized van is missing.
        /// </summary>
        bool Gone(Rig r)
        {
            if (!r.isBus)
                return r.car == null || r.car.root == null
                    || !r.car.root.gameObject.activeInHierarchy;
            return _bus == null || _bus.root == null
                || !_bus.van.initialized;
        }
        /// <summary>
        /// Drives the guards' unload each frame. It unloads one man per rig at a time, spaced 0.75
        /// s apart and only after the rig has stopped, and calls GuardsDown after every guard is
        /// down and the phase is over 2.5 s old.
        /// </summary>
        void StepGuards(float dt)
        {
            _hands.Walks();
            // Only when no live rig still has men aboard are the hands told to hold around the
            // halt point.
            var inward = true;
            foreach (var r in Rigs())
                if (r.outN < r.aboard.Count && !Gone(r))
                    inward = false;
            if (inward)
                _hands.Keep(_haltAt, Stray);
            StepDoors(dt);
            foreach (var r in Rigs())
            {
                // For a car that HisCar accepts, every man aboard is put out in one go, with no
                // waiting on doors or timers.
                if (!r.isBus && r.outN < r.aboard.Count && HisCar(r.car))
                {
                    while (r.outN < r.aboard.Count)
                    {
                        StepOut(r, r.outN);
                        r.outN++;
                    }
                    continue;
                }
                if (r.outN < r.aboard.Count && !Gone(r) && _t >= r.outAt
                    && AtRest(r))
                {
                    // On the bus, the first two men use the front door and the rest use the rear
                    // door.
                    var front = r.outN < 2;
                    if (r.isBus)
                    {
                        if (front) _frontTo = 1f;
                        else _rearTo = 1f;
                    }
                    // A bus man waits until his door is open past RoofFor. Car doors do not hold
                    // anyone back here.
                    var open = !r.isBus
                        || (front ? _frontOpen : _rearOpen) > RoofFor;
                    if (!open) continue;
                    StepOut(r, r.outN);
                    r.outN++;
                    r.outAt = _t + 0.75f;
                    if (!_guardSaid)
                    {
                        _guardSaid = true;
                        SwingJobs.Speak("job_bus_guard_out",
                            "A GUARD", "Out! Everybody out! Rifles up!");
                    }
                }
            }
            if (GuardsLeft == 0 && _phaseT > 2.5f)
                GuardsDown();
        }
        /// <summary>
        /// Releases man k from rig r. It works out a door point, a point just past the door and a
        /// standing spot beside the vehicle, then hands him to SwingVanController to climb out and
        /// start chasing. Dead or removed men are skipped.
        /// </summary>
        void StepOut(Rig r, int k)
        {
            var man = r.aboard[k];
            if (man == null || man.Dead || man.corpseRemoved) return;
            Vector3 doorAt, doorCant, outAt;
            Vector3 dirToStreet;
            if (r.isBus)
            {
                var front = k < 2;
                var aKerb = _bus.root.up.y > 0.85f;
                // Rear-door men are renumbered from 0, so k=2 and k=3 become slots 0 and 1.
                var slot = front ? k : k - 2;
                var doorIn = front
                    ? SwingJobBusBody.FrontDoorIn(k)
                    : SwingJobBusBody.RearDoorIn(slot);
                var doorOut = front
                    ? SwingJobBusBody.FrontDoorStep
                    : SwingJobBusBody.RearDoorStep;
                var fFlat = _bus.root.forward;
                fFlat.y = 0f;
                fFlat = fFlat.sqrMagnitude > 0.0001f
                    ? fFlat.normalized : _fwd;
                // Cross(up, forward) gives the bus's right side. Front men step out to the right,
                // and rear men step out behind the bus.
                var rFlat = Vector3.Cross(Vector3.up, fFlat);
                dirToStreet = front ? rFlat : -fFlat;
                var railH = BusFlat(new Vector3(0f, 0.95f, 0f));
                var doorY = aKerb
                    ? _bus.root.position.y + 0.95f
                    : railH.y;
                var stepOut = BusFlat(new Vector3(
                    doorOut.x, 0f, doorOut.z));
                // The standing spot is 1.4 past the step, plus RoofFor more for odd slots. Front
                // men then move 0.7 back. Rear men move 0.7 left for even slots and 0.7 right for
                // odd slots. For example, k=3 is rear slot 1, so it stands 1.4+RoofFor behind the
                // step and 0.7 right.
                var kerbBy = stepOut
                    + dirToStreet * (1.4f
                        + (slot & 1) * RoofFor)
                    + (front ? -fFlat : rFlat * ((slot & 1) == 0
                        ? -1f : 1f))
                    * 0.7f;
                kerbBy.y = Street(kerbBy);
                // On an upright bus, the climb-out starts inside at floor height (root + 0.95) and
                // ends at the step at the same height.
                if (aKerb)
                {
                    var doorCan = BusFlat(new Vector3(
                        doorIn.x, 0f, doorIn.z));
                    doorCan.y = doorY;
                    doorAt = doorCan;
                    doorCant = new Vector3(
                        stepOut.x, doorY, stepOut.z);
                }
                else
                {
                    // On a tipped bus, both door points sit at street height, RingAlong back from
                    // the step toward the bus.
                    doorAt = doorCant = stepOut
                        - dirToStreet * RingAlong;
                    doorAt.y = doorCant.y = Street(stepOut);
                }
                outAt = kerbBy;
            }
            else
            {
                var car = r.car;
                // Outside Hero runs, man 0 leaves by the left door and the others by the right. In
                // Hero runs, all of them use the right door.
                var side = Hero ? 1f : k == 0 ? -1f : 1f;
                var along = car.root.forward;
                along.y = 0f;
                along = along.sqrMagnitude > 0.0001f
                    ? along.normalized : _fwd;
                dirToStreet = Vector3.Cross(Vector3.up, along) * side;
                var at = car.root.position;
                var half = r.halfW;
                doorAt = at + along * 0.3f
                    + dirToStreet * half * 0.5f;
                doorCant = at + along * 0.3f
                    + dirToStreet * (half + 0.18f);
                // The standing spot is 1.2 behind the car centre and half the width plus about
                // 1.02 out to the side.
                outAt = at - along * 1.2f
                    + dirToStreet * (half + 0.5695266f + 0.45f);
                doorAt.y = doorCant.y = outAt.y = Street(at);
            }
            // Opponent positions are kept scaled by U, so the spot is scaled before the free-spot
            // search. A found spot replaces it only if it lies within sqrt(731.1616) = 27.04
            // scaled units.
            var keep = outAt * U;
            var chosen = keep;
            if (SwingOpponentAI.FreeStandingSpot(ref chosen)
                && (chosen - keep).sqrMagnitude < 731.1616f)
                keep = chosen;
            man.anchor = keep;
            man.sx = keep.x;
            man.sz = keep.z;
            man.forward = dirToStreet;
            man.vanPassenger = false;
            man.populationDisabled = false;
            SwingOpponentPose.PrepareStanding(man, "chase");
            man.vanJumpT = 0f;
            man.tgtCd = 0f;
            // Staggers the first attacks by 0.18 s per man; for example, k=3 waits 0.89 s.
            man.attackCool = 0.35f + k * 0.18f;
            SwingVanController.StepOutOfCar(man, doorAt * U,
                doorCant * U, keep);
            if (!r.isBus)
                SeatOfficers(r);
        }
        /// <summary>
        /// Ends the guard fight. It releases the hands, moves to the Cage phase and sets it up, and
        /// has the man call for the back door if he is still up.
        /// </summary>
        void GuardsDown()
        {
            _hands.Over();
            Go(Phase.Cage);
            StageCage();
            StartMusic("job_convoy_roll");
            if (_man != null && !_man.Down)
                SwingJobs.Speak("job_bus_man_door", "THE MAN",
                    "The back door! Get it open!");
            SwingJobs.Note("the guards are down");
        }
        /// <summary>
        /// Runs each frame of the Cage phase. While the man is walking out it only advances his
        /// walk. Otherwise it opens the cage once the player stands on foot within 2.6 flat of the
        /// rear door and within BlockedFor in height.
        /// </summary>
        void StepBackDoor(Vector3 me)
        {
            StepDoors(Time.deltaTime);
            _hands.Walks();
            if (_manWalk)
            {
                StepManOut();
                return;
            }
            var point = BusFlat(SwingJobBusBody.RearDoorOut);
            if (Flat(me - point) < 2.6f
                && Mathf.Abs(me.y - point.y) < BlockedFor
                && !SwingDriver.Active
                && !_motor.Seated)
            {
                OpenCage();
            }
        }
        /// <summary>
        /// Starts the man's exit. A dead or missing man fails the job instead. Otherwise it sets
        /// the rear door and gate to open, makes the man visible and hittable, and starts his walk,
        /// which StepManOut then follows.
        /// </summary>
        void OpenCage()
        {
            if (_man == null || _man.Down)
            {
                Fail("HE'S DEAD", true);
                return;
            }
            _rearTo = 1f;
            _gateTo = 1f;
            _manWalk = true;
            _manOnStreet = false;
            _manWalkAt = _t;
            SwingSfx.Scene("van_doors", BusFlat(SwingJobBusBody.RearDoorStep),
                1f, 9f, 22000f);
            _man.ghost = false;
            _man.shotproof = false;
            _man.Show(true);
            var roof = _bus.root.up.y > 0.85f;
            // On an upright bus, the man walks along the floor at rooftop height out through the
            // rear (local z -3.8 to -5.65). StepManOut then takes him down to the street.
            if (roof)
            {
                var rooftop = _bus.root.position.y + 0.95f;
                Vector3 At(float x, float z)
                {
                    var p = BusFlat(new Vector3(x, 0f, z));
                    p.y = rooftop;
                    return p;
                }
                _man.keepHeight = true;
                _man.Walk(new[]
                {
                    At(0f, -3.8000002f),
                    At(0f, -5f),
                    At(0f, -5.65f)
                }, 1.4f, null);
            }
            else
            {
                // A tipped bus has no floor to walk, so he is placed straight on the street 6.2
                // behind it, facing away from the bus.
                var onKerb = BusFlat(new Vector3(0f, 0f, -6.2000003f));
                _man.Place(onKerb, BusYaw + 180f);
                _manOnStreet = true;
            }
            SwingJobs.Note("the back door's open");
        }
        /// <summary>
        /// Advances the man's two-leg walk. The first leg is the floor path, which waits for
        /// arrival or 9 s, then walks him down to the street. The second leg waits for arrival or 4
        /// s and then calls ManOut. The timeouts keep him from getting stuck on a walk that never
        /// arrives.
        /// </summary>
        void StepManOut()
        {
            if (_man == null || _man.Down) return;
            if (!_manOnStreet)
            {
                if (!_man.Arrived && _t - _manWalkAt <= 9f)
                    return;
                _man.keepHeight = false;
                var street = BusFlat(new Vector3(
                    RoofFor, 0f, -7.4f));
                _man.Walk(new[] { street }, 1.3f, null);
                _manOnStreet = true;
                _manWalkAt = _t;
                return;
            }
            if (!_man.Arrived && _t - _manWalkAt <= 4f) return;
            ManOut();
        }
        /// <summary>
        /// Finishes the man's exit and moves on to the Rest phase. He and the still-standing
        /// prisoners turn to watch the player at head height. The prisoners start after random
        /// delays of 0.1 to 0.8 s, so they do not all turn together.
        /// </summary>
        void ManOut()
        {
            _manWalk = false;
            _manOut = true;
            _man.keepHeight = false;
            _man.LookAt(() => _motor == null ? _man.Head
                    : _motor.transform.position + Vector3.up * ManHitGap,
                PrepareGap, LeftWarnBy);
            if (Hero)
                SwingJobs.Speak("job_bus_man_hello_colonel", "THE MAN",
                    "You're the Colonel's? Then get me out of here.");
            else
                SwingJobs.Speak("job_bus_man_hello_shark", "THE MAN",
                    "Took your time. He sent you?");
            _gateTo = 0f;
            // Sets the prisoners' gathering point 8.3 behind the bus.
            _restRing = BusFlat(new Vector3(0f, 0f, -8.3f));
            foreach (var a in _rest)
                if (a != null && !a.Down)
                    a.LookAt(() => _motor == null ? a.Head
                            : _motor.transform.position
                                + Vector3.up * ManHitGap,
                        UnityEngine.Random.Range(0.1f, 0.8f),
                        LeftWarnBy);
            Go(Phase.Rest);
            StageRest();
        }
        /// <summary>
        /// Makes the freed man follow the player. It checks at most every 0.3 s and leaves him
        /// alone within 3.2 flat. Otherwise it walks him to a point BlockedFor short of the player.
        /// The pace is 3.8 beyond 9 away and BlockedFor nearer; for example, a player 10 away gets
        /// the 3.8 pace.
        /// </summary>
        void StepMan(Vector3 me)
        {
            if (_man == null || _man.Down || !_manOut) return;
            if (_t < _manStepAt) return;
            _manStepAt = _t + 0.3f;
            var off = me - _man.Feet;
            off.y = 0f;
            var far = off.magnitude;
            if (far < 3.2f) return;
            var near = me - off / far * BlockedFor;
            near.y = _man.Feet.y;
            _man.Walk(new[] { near }, far > 9f ? 3.8f : BlockedFor,
                null);
        }
        /// <summary>
        /// Records one round hitting the man. It counts only while he is out or bare, and at most
        /// once per ManHitGap seconds. The ManHitsNow-th counted hit kills him outright: 6 in Hero
        /// runs and 4 otherwise.
        /// </summary>
        void ManTakesRound(Vector3 at, Vector3 dir, float hole)
        {
            if (_man == null || _man.Down) return;
            if (!_manOut && !_manBare) return;
            if (SwingPlayerDamage.Dead || SwingJobs.Retrying) return;
            if (_t - _manHitAt < ManHitGap) return;
            _manHitAt = _t;
            int hits;
            _manHits = hits = _manHits + 1;
            if (hits >= ManHitsNow)
            {
                // _manBlow stays set only during the killing Shot call. That lets ManDown skip its
                // blame report and use the preset _manDownWhy.
                _manBlow = true;
                _manDownWhy = Hero ? "THE WITNESS IS DEAD"
                    : "HE'S DEAD";
                _man.Shot(at, dir, 45f, hole);
                _manBlow = false;
                return;
            }
            if (SwingBreakable.GoreOn)
                SwingBreakable.BloodSpray(at, -dir, 14f);
            SwingSfx.PersonHit(_man, _man.Chest);
            // Only the second counted hit gets a spoken line.
            if (_manHits != 2) return;
            if (Hero)
                SwingJobs.Speak("job_bus_witness_hit", "THE WITNESS",
                    "I'm hit. They're shooting into the cage.");
            else
                SwingJobs.Speak("job_bus_man_hit", "THE MAN",
                    "I'm hit. Keep moving.");
        }
        /// <summary>
        /// Handles the man going down. The Fell report is skipped for the scripted kill. The job
        /// fails only while it is live and not retrying, with the preset reason if there is one,
        /// else a reason chosen by run type and by whether he died.
        /// </summary>
        void ManDown(SwingActor a)
        {
            if (!_manBlow)
                SwingJobs.Fell(a, "killed the man he came for",
                    "hurt the man he came for");
            if (!Live || SwingJobs.Retrying) return;
            var why = _manDownWhy ?? (Hero
                ? (a.DownDead ? "THE WITNESS IS DEAD"
                    : "YOU PUT THE WITNESS DOWN")
                : (a.DownDead ? "HE'S DEAD" : "YOU PUT HIM DOWN"));
            _manDownWhy = null;
            SwingJobs.Note("his man is down: " + why);
            Fail(why, true);
        }
        /// <summary>
        /// Handles a prisoner going down. In Hero runs, a runner put down alive counts as caught
        /// and is not blamed. Otherwise it is reported, and a death adds to _killed.
        /// </summary>
        void PrisonerDown(SwingActor a)
        {
            if (Hero && !a.DownDead)
                foreach (var r in _runners)
                    if (r.a == a)
                    {
                        SwingJobs.Note(
                            "one of the runners put down alive: caught");
                        return;
                    }
            SwingJobs.Fell(a, "prisoner killed", "prisoner hurt");
            if (a.DownDead)
            {
                _killed++;
                _killedAny = true;
            }
            SwingJobs.Note(
                $"a prisoner {(a.DownDead ? "killed" : "put down")} ({_killed} killed)");
        }
        /// <summary>
        /// Counts the lined-up prisoners still on their feet.
        /// </summary>
        int PrisonersStanding
        {
            get
            {
                var n = 0;
                foreach (var a in _line)
                    if (a != null && !a.Down)
                        n++;
                return n;
            }
        }
        /// <summary>
        /// Takes the standing prisoners out of the cage into a line beside the bus. First it clears
        /// a strip at local x 3.375. Then it stands them 1 apart from local z 5 backward, with
        /// hands up, facing away from the bus and watching the player.
        /// </summary>
        void LineUp()
        {
            _restInCage = false;
            _line.Clear();
            SwingSpotClear.Clear(BusFlat(new Vector3(3.375f, 0f, 0f)),
                BusYaw, 6.8f, 1.2f,
                "the prisoners' line", RoofFor);
            var placed = 0;
            for (var k = 0; k < _rest.Count; k++)
            {
                var a = _rest[k];
                if (a == null || a.Down) continue;
                var spot = BusFlat(new Vector3(
                    3.375f,
                    0f,
                    5f - placed * 1f));
                a.keepHeight = false;
                a.ghost = false;
                a.shotproof = false;
                a.Show(true);
                a.Place(spot, BusYaw + 180f);
                a.HandsUp(true, 0.5f);
                a.LookAt(() => _motor == null ? spot
                        : _motor.transform.position
                            + Vector3.up * ManHitGap,
                    UnityEngine.Random.Range(PrepareGap, 1.2f),
                    LeftWarnBy);
                _line.Add(a);
                placed++;
            }
        }
        /// <summary>
        /// Sends prisoners running to the exits, dealt out round robin (four exits, so n % 4). With
        /// door set on an upright bus, each one is queued for StepLeaving, 0.45 s after the one
        /// before, to walk out over the floor. Otherwise each runs at once, from a block of rows
        /// behind the bus when door is set. Prisoners already running or queued are skipped.
        /// </summary>
        void Scatter(IList<SwingActor> who, bool door)
        {
            var exits = Exits();
            var aKerb = _bus != null && _bus.root != null
                && _bus.root.up.y > 0.85f;
            if (door)
            {
                _gateTo = 1f;
                _rearTo = 1f;
            }
            var n = 0;
            foreach (var a in who)
            {
                if (a == null || a.Down) continue;
                if (_running.Contains(a)) continue;
                if (Leaving(a)) continue;
                var exit = exits[n % exits.Count];
                var pace = UnityEngine.Random.Range(3.3f, 4.6f);
                a.HandsUp(false, 0.3f);
                a.LookAway(0.1f);
                if (door && aKerb)
                    _leaving.Add(new Leaver
                    {
                        a = a,
                        at = Time.time + RoofFor + n * 0.45f,
                        e = exit,
                        pace = pace
                    });
                else
                {
                    if (door)
                    {
                        // Rows of three behind the bus: columns -1, 0 and 1 at 0.7 spacing, with a
                        // new row every three. For example, n=4 stands at local (0, 0, -7.1).
                        var col = (n % 3) - 1;
                        var row = n / 3;
                        var onKerb = BusFlat(new Vector3(
                            col * 0.7f,
                            0f,
                            -6.4f - row * 0.7f));
                        a.Place(onKerb, BusYaw + 180f);
                    }
                    Run(a, exit, pace, door);
                }
                _let++;
                _letAny = true;
                n++;
            }
            _restInCage = false;
            // Letting any prisoner go is one crime at the halt point, and six or more is a second.
            // The freed fighters may start coming back 4 s later.
            if (n > 0)
            {
                var at = _haltAt;
                SwingWanted.Crime(1f, "let the prisoners go", at);
                if (n >= 6)
                    SwingWanted.Crime(1f, "let the prisoners go", at);
                _fightersAt = _t + 4f;
                SwingJobs.Note($"{n} prisoners let go");
            }
        }

        bool Leaving(SwingActor a)
        {
            foreach (var l in _leaving) if (l.a == a) return true;
            return false;
        }

        /// <summary>
        /// Starts a prisoner running along kerb, exit start and exit end, and makes them visible
        /// and hittable. When fromDoor is set and the bus exists, the path begins 6.8 behind the
        /// bus. The runner is added to _running once.
        /// </summary>
        void Run(SwingActor a, (Vector3 a, Vector3 b) e, float pace,
            bool fromDoor = false)
        {
            a.keepHeight = false;
            a.ghost = false;
            a.shotproof = false;
            a.Show(true);
            var start = a.Feet;
            if (fromDoor && _bus != null && _bus.root != null)
                start = BusFlat(new Vector3(0f, 0f, -6.8f));
            var onKerb = Kerb(start);
            if (fromDoor)
                a.Walk(new[] { start, onKerb, e.a, e.b }, pace, null);
            else
                a.Walk(new[] { onKerb, e.a, e.b }, pace, null);
            if (!_running.Contains(a)) _running.Add(a);
        }
        /// <summary>
        /// Projects p onto the route line through _a along _fwd, then moves it 4.2 to the right at
        /// street height.
        /// </summary>
        Vector3 Kerb(Vector3 p)
        {
            var f = Vector3.Dot(p - _a, _fwd);
            var k = _a + _fwd * f + Right * 4.2f;
            k.y = Street(k);
            return k;
        }
        /// <summary>
        /// Advances the queued door leavers. If the bus is missing, everyone waiting runs at once.
        /// The list is walked backward so RemoveAt does not skip an entry.
        /// </summary>
        void StepLeaving()
        {
            if (_bus == null || _bus.root == null)
            {
                foreach (var l in _leaving)
                    if (l.a != null && !l.a.Down)
                        Run(l.a, l.e, l.pace, true);
                _leaving.Clear();
                return;
            }
            var rooftop = _bus.root.position.y + 0.95f;
            Vector3 At(float x, float z)
            {
                var p = BusFlat(new Vector3(x, 0f, z));
                p.y = rooftop;
                return p;
            }
            for (var k = _leaving.Count - 1; k >= 0; k--)
            {
                var l = _leaving[k];
                if (l.a == null || l.a.Down)
                {
                    _leaving.RemoveAt(k);
                    continue;
                }
                // A leaver not yet marked started waits for its start time and then walks the
                // floor path out the rear at 1.9 pace.
                if (!l.started)
                {
                    if (Time.time < l.at) continue;
                    l.started = true;
                    l.a.ghost = false;
                    l.a.shotproof = false;
                    l.a.Show(true);
                    l.a.keepHeight = true;
                    l.a.Walk(new[]
                    {
                        At(0f, -3.9f),
                        At(0f, -5f),
                        At(0f, -5.65f)
                    }, 1.9f, null);
                    continue;
                }
                // A leaver is handed to Run, starting behind the bus, on arrival or once LeftFor
                // seconds have passed since its start time.
                if (l.a.Arrived || Time.time - l.at > LeftFor)
                {
                    Run(l.a, l.e, l.pace, true);
                    _leaving.RemoveAt(k);
                }
            }
        }
        /// <summary>
        /// Builds the four escape routes, each running from a kerb point to an end point. They
        /// cover two city blocks: the block nearest the halt point in the direction of travel, and
        /// the one behind it. For each block, the kerb point sits 4.2 right of the route at the
        /// block centre, and the routes run CatchFor each way along Right.
        /// </summary>
        List<(Vector3 a, Vector3 b)> Exits()
        {
            var list = new List<(Vector3, Vector3)>(4);
            var cell = _alongZ
                ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
            var haltS = AlongSU(_haltAt);
            // The nearest block centre is found by rounding in the direction of travel. For
            // example, with a cell of 100, haltS 230 and travel forward: ceil(2.3 - 0.5) = 2, so
            // the blocks are 2 and 1, centred at 250 and 150.
            var near = _dirAlong > 0f
                ? Mathf.CeilToInt(haltS / cell - 0.5f)
                : Mathf.FloorToInt(haltS / cell - 0.5f);
            var blocks = new[] { near, near - (_dirAlong > 0f ? 1 : -1) };
            var aS = AlongSU(_a);
            foreach (var k in blocks)
            {
                // The signed distance from _a to the block centre, counted along the route and
                // divided by U to give world units.
                var pastDoor = ((k + 0.5f) * cell - aS) * _dirAlong / U;
                var kerb = _a + _fwd * pastDoor
                    + Right * 4.2f;
                kerb.y = Street(kerb);
                foreach (var side in new[] { 1f, -1f })
                {
                    var a = kerb + Right * (side * CatchFor);
                    a.y = Street(a);
                    list.Add((kerb, a));
                }
            }
            return list;
        }
        /// <summary>
        /// Sends up to three of the freed prisoners back as fighters during the Drop or Rest phase.
        /// It spawns at most one per call, at a point 35% along an exit that lies 18 to 90 flat
        /// from the player. The next one follows ManHitGap seconds later. A failed spawn leaves the
        /// timer unchanged.
        /// </summary>
        void StepFighters()
        {
            if (_fightersAt < 0f || _t < _fightersAt
                || _fightersMade >= 3 || _uFree < 0) return;
            if (_phase != Phase.Drop && _phase != Phase.Rest) return;
            var from = _motor.transform.position;
            foreach (var e in Exits())
            {
                var spot = Vector3.Lerp(e.a, e.b, 0.35f);
                var meters = Flat(spot - from);
                if (meters < 18f || meters > 90f) continue;
                var o = _hands.NextAt(_uFree, spot);
                if (o == null) continue;
                var em = SwingOpponentDirector.Live != null
                    ? SwingOpponentDirector.Live.MeshOf(o) : null;
                if (em != null && em.root != null)
                {
                    // A failure while dressing the spawn is only logged, so the fighter still
                    // counts.
                    try { em.Dress(Orange); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
                _fightersMade++;
                _fightersAt = _t + ManHitGap;
                if (_fightersMade == 1)
                    SwingJobs.Speak("job_bus_freed_back", "A PRISONER",
                        "There he is!");
                SwingJobs.Note(
                    $"one of the freed came back round a corner ({_fightersMade} of 3)");
                break;
            }
        }
        /// <summary>
        /// The number of counted hits that kills the man.
        /// </summary>
        int ManHitsNow => Hero ? 6 : 4;
        /// <summary>
        /// Queues a spoken line to play inSecs from now on the job clock.
        /// </summary>
        void Say(float inSecs, string clip, string who, string text)
        {
            _later.Add(new Later { at = _t + inSecs, clip = clip, who = who,
                text = text });
        }
        /// <summary>
        /// Plays at most one due line per call, the first due one in list order, so lines that come
        /// due together play on successive calls.
        /// </summary>
        void StepLater()
        {
            for (var k = 0; k < _later.Count; k++)
            {
                var x = _later[k];
                if (_t < x.at) continue;
                _later.RemoveAt(k);
                SwingJobs.Speak(x.clip, x.who, x.text);
                return;
            }
        }
        /// <summary>
        /// An army opponent counts as fighting only while alive, not removed, not riding and not
        /// dismounting.
        /// </summary>
        static bool Fighting(SwingOpponent o)
        {
            return o != null && o.armyMan && !o.Dead && !o.corpseRemoved
                && !o.vanPassenger && !o.dismount;
        }
        /// <summary>
        /// Counts the living army crew who are still riding or within 260 of the halt point. Their
        /// anchors are divided by U to get back to world units.
        /// </summary>
        int CrewLeft
        {
            get
            {
                var n = 0;
                foreach (var c in _crewMen)
                    if (c != null && c.armyMan && !c.Dead && !c.corpseRemoved
                        && (c.vanPassenger
                            || Flat(c.anchor / U - _haltAt) <= 260f))
                        n++;
                return n;
            }
        }
    }
}
