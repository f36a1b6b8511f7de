/*
 * Runs one fire crew's response at a city fire. PlanCity and PostsCity lay out where the engine,
 * the first car, the nozzle and the perimeter post go, and Retarget keeps the aim point on the
 * nearest burning spot. Each hand moves through its own numbered stages, held in h.step while
 * working and h.back while going home. Those stages share flags with Charge, DropLine and
 * Handovers: _lineLaid, _charged, _waterOn, _flowing, _nozzleHeld and _laid. CityTick runs each
 * frame. It damps the fire while water flows, then calls PackUp, waits for the crew to board, and
 * sends the trucks off one by one until the response clears itself.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using Random = UnityEngine.Random;
namespace Swing.UnityPort {
public sealed partial class SwingStoreResponders : MonoBehaviour {
    sealed partial class Response {
        /// <summary>
        /// Step 1 sends the hand to the pump spot facing the engine. Step 2 waits until the line
        /// has been laid for at least 1.6 s and the hand is within 0.6 and Able. Step 3 charges the
        /// line after a 0.9 s pause. Step 4 has no case, so the hand stays idle. Nothing runs while
        /// the engine is away.
        /// </summary>
        void PumpMan(Hand h) {
            if (EngineAway) {
                return;
            }
            switch (h.step) {
                case 1:
                    GoTo(h, _pumpSpot, SwingStoreResponders.YawOf(_engine.root.position - _pumpSpot));
                    h.step = 2;
                    break;
                case 2:
                    if (_lineLaid && _t - _laidAt >= 1.6f && Arrived(h, 0.6f) && Able(h)) {
                        h.since = _t;
                        h.step = 3;
                    }
                    break;
                case 3:
                    if (_t - h.since >= 0.9f) {
                        Charge();
                        h.step = 4;
                    }
                    break;
            }
        }
        /// <summary>
        /// Runs once per laying: _charged blocks a repeat until DropLine or PackUp clears it.
        /// _chargeFront restarts at 0 here, while DropLine sets it to -1.
        /// </summary>
        void Charge() {
            if (_charged || EngineAway) {
                return;
            }
            _charged = true;
            _chargedAt = _t;
            _chargeFront = 0f;
            // A burnt engine still counts as charged, so the water can run, but it gets no pump
            // loop.
            if (_engine.burnt) {
                Debug.Log("[SWING] responders · the line's charged (the engine's burnt out: no pump to hear)");
                return;
            }
            // The old engine loop is destroyed first so that only one motor sound plays on the
            // engine.
            if (_engine.motor != null) {
                Object.Destroy(_engine.motor.gameObject);
                _engine.motor = null;
            }
            _engine.motorClip = "fire_pump";
            _engine.motor = Loop(_engine.root, "fire_pump", 3f, 70f, out _engine.motorLp);
            Debug.Log("[SWING] responders · the line's charged (the pump up)");
        }
        /// <summary>
        /// An engine that is thrown but not stuck still counts as present; only thrown together
        /// with stuck counts as away.
        /// </summary>
        bool EngineAway => _engine == null || _engine.root == null || _engine.gone || _engine.loose || (_engine.thrown && _engine.stuck);
        void DropLine(string why) {
            // Read before the reset below, so the log line only appears when there was a line or
            // charge to drop.
            bool had = _lineLaid || _laid > 0f || _charged;
            _waterOn = _charged = _flowing = _nozzleHeld = _lineLaid = false;
            _laid = 0f;
            _chargeFront = -1f;
            _layStuck = 0f;
            if (_bundle != null) {
                Object.Destroy(_bundle.gameObject);
                _bundle = null;
            }
            // Hands working the hose would otherwise stay crouched at a line that no longer
            // exists.
            foreach (var h in _hands) {
                if (h.role == Role.Nozzle || h.role == Role.Backup || h.role == Role.Layer) {
                    h.crouch = 0f;
                }
            }
            Truck e = _engine;
            // Swaps back to the quiet idle loop only when the pump loop is the one running. An
            // engine already idling keeps its sound.
            if (e != null && e.root != null && !e.gone && e.motorClip == "fire_pump") {
                if (e.motor != null) {
                    Object.Destroy(e.motor.gameObject);
                }
                e.motorClip = "car_eng_idle";
                e.motor = Loop(e.root, "car_eng_idle", 4f, 80f, out e.motorLp);
                if (e.motor != null) {
                    e.motor.pitch = Quiet;
                }
            }
            if (had) {
                Debug.Log("[SWING] responders · the line's off the engine (" + why + "): the water off");
            }
        }
        /// <summary>
        /// Reposts the crew from wherever the engine now sits. Every crew member still tied to it
        /// and free (alive, out of the car, not going home, unescorted, not arresting) is sent back
        /// to step 1 with its marks cleared. It does nothing while packing or on a non-fire call.
        /// </summary>
        void Rerun() {
            if (_engine == null || _packing || !fire) {
                return;
            }
            PostsCrew();
            int n = 0;
            foreach (var h in _hands) {
                if (h.car == _engine && !h.dead && !h.inCar && !h.homeward && h.with == null && !h.arresting) {
                    h.step = 1;
                    h.crouch = 0f;
                    h.marks.Clear();
                    n++;
                }
            }
            Debug.Log("[SWING] responders · the engine's on its wheels where it was knocked to: its points from there, " + n.ToString() + " of its crew back to the start of their work");
        }
        void Captain(Hand h) {
            switch (h.step) {
                case 1:
                    // The captain stands facing the store and is given a radio prop the first time
                    // only.
                    GoTo(h, _captainSpot, SwingStoreResponders.YawOf(StoreLook - _captainSpot));
                    h.step = 2;
                    if (h.carry == null) {
                        h.carry = Carried("Radio", SwingStoreResponders.RadioProp(_root));
                    }
                    break;
                case 2:
                    if (Arrived(h, 0.6f)) {
                        h.step = 3;
                    }
                    break;
            }
        }
        /// <summary>
        /// Fills gaps when crew are missing or unable, so the job can still finish. It only runs
        /// once the engine is parked and present.
        /// </summary>
        void Handovers() {
            if (_engine == null || !_engine.parked || EngineAway) {
                return;
            }
            if (Of(Role.Nozzle) == null) {
                Hand b = Of(Role.Backup);
                if (b != null && !b.inCar && !b.homeward) {
                    // The backup resumes at step 2 rather than 1, and _nozzleHeld is cleared so
                    // the new holder has to take the nozzle up again.
                    b.role = Role.Nozzle;
                    b.step = 2;
                    b.crouch = 0f;
                    _nozzleHeld = false;
                    Debug.Log("[SWING] responders · the backup takes the nozzle");
                }
            }
            // Applies only to a line already partly run out, or to one with no layer at all.
            if (!_lineLaid && (_laid > 0f || Of(Role.Layer) == null)) {
                Hand l = Of(Role.Layer);
                // _layStuck counts seconds the layer is missing or unable and drops to 0 whenever
                // he can work. After 8 s the line completes itself.
                _layStuck = l != null && Able(l) ? 0f : _layStuck + Time.deltaTime;
                if (l == null || _layStuck > 8f) {
                    LineLaid();
                    Debug.Log("[SWING] responders · the line's run out the rest of the way without him");
                }
            }
            // Seven seconds after the line is laid with no able pump operator, the line charges on
            // its own.
            if (_lineLaid && !_charged && _t - _laidAt > 7f) {
                Hand p = Of(Role.Pump);
                if (p == null || !Able(p)) {
                    Charge();
                }
            }
        }
        /// <summary>
        /// Each parked, present, non-cruiser truck becomes a walk blocker box. The box centre is
        /// raised half the truck's height in its local frame, and the box turns with the truck's
        /// yaw only.
        /// </summary>
        public void Footprints() {
            for (int i = 0; i < _trucks.Count; i++) {
                Truck v = _trucks[i];
                if (v.kind == Kind.Cruiser || !v.parked || v.leaving || v.gone || v.root == null) {
                    continue;
                }
                Vector3 c = v.root.TransformPoint(new Vector3(0f, v.tall * 0.5f, 0f));
                SwingWalkBlockers.BoxMetres(BlockerOwner, c, new Vector3(v.wid, v.tall, v.len), v.root.eulerAngles.y);
            }
        }
        void PlanCity() {
            Vector2 fl = Loc(fireAt);
            _headE = new Vector2(_dir, 0f);
            // The engine spot sits a fixed distance behind the fire along _dir. Its z is pulled
            // back from _zEdge by a fixed offset.
            _spotE = new Vector2(fl.x - _dir * 12.803254f, _zEdge - 0.22f - 1.2721894f);
            Angle();
            float s = Mathf.Sin(_angle * Mathf.Deg2Rad), c = Mathf.Cos(_angle * Mathf.Deg2Rad);
            _headP = new Vector2(_dir * c, s);
            // fp and fz are half the x and z extents of a CarL by CarW box turned by _angle.
            // Subtracting fz keeps the turned car 0.3 inside _zEdge. At angle 0, fp is CarL/2 and
            // fz is _zEdge - 0.3 - CarW/2.
            float fp = (CarL * c + CarW * s) * 0.5f;
            float fz = _zEdge - 0.3f - (CarL * s + CarW * c) * 0.5f;
            // On a fire the first car parks behind the engine spot; otherwise it parks 8 m plus fp
            // short of the fire.
            float fx = fire ? _spotE.x - _dir * (7.903254f + fp) : fl.x - _dir * (8f + fp);
            _spotP1 = new Vector2(fx, fz);
        }
        /// <summary>
        /// Tries the candidate angles in order and keeps the first whose turned depth fits within
        /// _gapNear - 0.3. If none fits, the angle stays at 4 degrees.
        /// </summary>
        void Angle() {
            _angle = 4f;
            float[] deg = { 20f, 17f, SightWait, 11f, 8f, 6f };
            foreach (float d in deg) {
                float s = Mathf.Sin(d * Mathf.Deg2Rad), c = Mathf.Cos(d * Mathf.Deg2Rad);
                float endF = CarL * s + CarW * c + 0.3f - 2.8106508f;
                if (endF <= _gapNear - 0.3f) {
                    _angle = d;
                    return;
                }
            }
        }
        void PostsCity() {
            // Forces a fresh target first, so _target is current before the nozzle post is chosen
            // around it.
            Retarget(true);
            Vector2 fl = Loc(_target);
            // Probes point from the fire back toward the engine spot. Without an engine they point
            // back along -_dir.
            Vector2 along = _engine != null ? (_engine.spotL - fl).normalized : new Vector2(-_dir, 0f);
            Vector3 from = _engine != null ? P(_engine.spotL.x, _zEdge - 0.3f) : P(fl.x - _dir * 6f, _zEdge - 0.3f);
            Vector2 best = fl + along * 5f;
            int ok = 0;
            // Spreads alternate sides and widen by 25 degrees, and each spread tries 5, 4.2 then
            // 6.2 m.
            float[] spr = { 0f, 25f, -25f, 50f, -50f, 75f, -75f };
            float[] dist = { 5f, 4.2f, 6.2f };
            for (int i = 0; i < spr.Length && ok != 2; i++) {
                for (int j = 0; j < dist.Length; j++) {
                    float ang = spr[i] * Mathf.Deg2Rad;
                    // Rotates along by ang counter-clockwise in the x/y plane, using the standard
                    // 2D rotation.
                    Vector2 dir = new Vector2(along.x * Mathf.Cos(ang) - along.y * Mathf.Sin(ang),
                        along.x * Mathf.Sin(ang) + along.y * Mathf.Cos(ang));
                    Vector2 pos = fl + dir * dist[j];
                    Vector3 pw = Pg(pos.x, pos.y);
                    // A spot scores 1 if it can be stood on and is within 3 m of the target's
                    // height, and 2 if it can also be walked to from the engine. The first 2 ends
                    // both loops.
                    if (!StandClear(pw) || Mathf.Abs(pw.y - _target.y) > 3f) {
                        continue;
                    }
                    int q = WalkClear(from, pw) ? 2 : 1;
                    if (q > ok) {
                        ok = q;
                        best = pos;
                    }
                    if (ok == 2) {
                        break;
                    }
                }
            }
            if (ok < 2) {
                Vector2 kerb = new Vector2(fl.x - _dir * 1.5f, _zEdge + 0.9f);
                // With no candidate at all the kerb is used unchecked. With only a score-1 spot,
                // the kerb replaces it only if the kerb itself is clear.
                if (ok == 0 || StandClear(Pg(kerb.x, kerb.y))) {
                    best = kerb;
                }
                Debug.Log("[SWING] responders · nowhere clear to put the nozzle near the fire at (" + fireAt.x.ToString("0") + ", " + fireAt.z.ToString("0") + "): from the kerb");
            }
            _nozzleL = best;
            _targetL = fl;
            PostsCrew();
            // The perimeter post sits EnoughFor ahead of the fire along _dir, with z clamped to
            // between _zEdge+1.1 and _zEdge+2. For example, a fire at _zEdge+5 gives _zEdge+2, and
            // one at _zEdge gives _zEdge+1.1.
            Vector2 post = new Vector2(fl.x + _dir * EnoughFor, Mathf.Max(_zEdge + 1.1f, Mathf.Min(fl.y, _zEdge + 2f)));
            _perimPost = Pg(post.x, post.y);
            if (!StandClear(_perimPost)) {
                _perimPost = Pg(fl.x + _dir * EnoughFor, _zEdge + 0.8f);
            }
            _perimOut = _ax * _dir;
        }
        /// <summary>
        /// Casts at two heights, so both a low obstacle and a chest-high one block the walk.
        /// Segments shorter than PumpLevel are skipped as already clear.
        /// </summary>
        bool WalkClear(Vector3 from, Vector3 to) {
            float[] heights = { 0.5f, 1.2f };
            for (int k = 0; k < heights.Length; k++) {
                Vector3 a = from + Vector3.up * heights[k],
                    b = to + Vector3.up * heights[k];
                Vector3 dir = b - a;
                float d = dir.magnitude;
                if (d < PumpLevel) {
                    continue;
                }
                int n = Physics.RaycastNonAlloc(a, dir / d, _walk, d, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++) {
                    Collider c = _walk[i].collider;
                    if (c == null) {
                        continue;
                    }
                    // Hits on the response's own objects, on Motor's objects and on any SwingActor
                    // are ignored. Any other collider blocks the walk.
                    if (_root != null && c.transform.IsChildOf(_root)) {
                        continue;
                    }
                    if (Motor != null && c.transform.IsChildOf(Motor.transform)) {
                        continue;
                    }
                    if (c.GetComponentInParent<SwingActor>() != null) {
                        continue;
                    }
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Refreshes at most every 0.5 s unless now is set. It gathers burning points from both
        /// fire systems into the shared static list, cleared first so no stale points remain.
        /// </summary>
        void Retarget(bool now) {
            if (!now && _t < _retargetAt) {
                return;
            }
            _retargetAt = _t + 0.5f;
            SwingStoreResponders._burning.Clear();
            SwingFire.Burning(SwingStoreResponders._burning);
            SwingCarFire.Burning(SwingStoreResponders._burning);
            // Distances are measured from just above the nozzle post, or from fireAt before a post
            // exists.
            Vector3 ground = _nozzleL != Vector2.zero ? P(_nozzleL.x, _nozzleL.y) + Vector3.up : fireAt;
            float bd = float.MaxValue;
            Vector3 bp = Vector3.zero;
            bool found = false, any = false;
            for (int i = 0; i < SwingStoreResponders._burning.Count; i++) {
                var b = SwingStoreResponders._burning[i];
                Vector3 p = new Vector3(b.x, b.y, b.z);
                // Only burning points within 11 m of fireAt horizontally belong to this response.
                if (Flat(p - fireAt).sqrMagnitude > 11f * 11f) {
                    continue;
                }
                any = true;
                float dq = (p - ground).sqrMagnitude;
                // Routine refreshes ignore points more than 14 m from that ground, so the aim
                // cannot leap across to a far flare-up.
                if (!now && dq > 14f * 14f) {
                    continue;
                }
                if (dq < bd) {
                    bd = dq;
                    bp = p;
                    found = true;
                }
            }
            // 0.5 is added per refresh with nothing burning nearby, matching the throttle
            // interval. CityTick reads it against 4 and 6.
            _quietFor = any ? 0f : _quietFor + 0.5f;
            if (found) {
                _aimGoal = bp + Vector3.up * PumpLevel;
            }
            if (now) {
                // A forced refresh snaps both the target and the goal. With nothing found they
                // fall to 0.4 m above fireAt.
                _target = found ? _aimGoal : fireAt + Vector3.up * 0.4f;
                _aimGoal = _target;
            }
        }
        void CityTick(float dt) {
            if (fire && !_packing) {
                Retarget(false);
                if (_waterOn) {
                    // The target slides toward the goal at 2.5 m/s. Damping only happens while
                    // water is actually flowing.
                    _target = Vector3.MoveTowards(_target, _aimGoal, dt * 2.5f);
                    if (_flowing) {
                        SwingFire.Damp(_aimNow, 1.7f, 5f * dt);
                        SwingCarFire.Damp(_aimNow, 1.7f, 5f * dt);
                    }
                    Hand n = Of(Role.Nozzle);
                    // The nozzle turns to the target only once it reaches step 5 or later.
                    if (n != null && n.step >= 5 && !n.homeward) {
                        Face(n, SwingStoreResponders.YawOf(_target - Feet(n)));
                    }
                    if (_quietFor >= 4f) {
                        PackUp("the fire's out");
                    } else if (_t - _waterAt > 120f) {
                        PackUp("two minutes of water and it's still going");
                    }
                } else if (_quietFor >= 6f && _engine != null && _engine.parked && _t - _engine.parkedAt > 6f) {
                    PackUp("it's out (before the water got to it)");
                } else if (_t - _calledAt > 300f) {
                    PackUp("five minutes on it");
                }
            } else if (!fire && !_packing) {
                // On a non-fire call the response ends once the first car has been parked longer
                // than RideSeenIn, or after RideDropOut overall.
                bool seen = _p1 != null && _p1.parked && _t - _p1.parkedAt > RideSeenIn;
                if (seen || _t - _calledAt > RideDropOut) {
                    PackUp("nothing more to see");
                }
            }
            if (_packing) {
                if (!_leftOff) {
                    bool all = true;
                    foreach (var h in _hands) {
                        if (h.c != null && !h.dead && !h.home && !Stays(h)) {
                            all = false;
                        }
                    }
                    // Trucks start leaving once every living, present, non-staying hand is home,
                    // or after 70 s of packing.
                    if (all || _t - _packAt > 70f) {
                        _leftOff = true;
                        _nextLeave = _t;
                    }
                }
                if (_leftOff) {
                    Truck good = null;
                    float far = float.MinValue;
                    bool all = true;
                    foreach (var v in _trucks) {
                        // Trucks that never spawned are written off so they cannot hold up the
                        // all-gone check.
                        if (!v.spawned && !v.gone) {
                            v.gone = true;
                            v.spawnAt = -1f;
                        }
                        if (v.stuck && !v.gone && v.root != null && !WreckSeen(v)) {
                            PutAway(v, "put away where it stopped, out of his sight" +
                                (v.seatBody != null ? ", its dead with it" : ""));
                        }
                        if (!v.gone) {
                            all = false;
                        }
                        if (v.parked && !v.leaving && v.root != null && !v.stuck) {
                            // The parked truck farthest along _dir leaves first. The next leaves
                            // at least 4 s later.
                            float f = Loc(v.root.position).x * _dir;
                            if (f > far) {
                                far = f;
                                good = v;
                            }
                        }
                    }
                    if (good != null && _t >= _nextLeave) {
                        StartLeave(good, "the job's done");
                        _nextLeave = _t + 4f;
                    }
                    if (all) {
                        Debug.Log("[SWING] responders · the response to (" + fireAt.x.ToString("0") + ", " + fireAt.z.ToString("0") + ") is home");
                        Clear(null, false);
                        dead = true;
                        return;
                    }
                }
            }
            // The response drops after the player has stayed beyond 380 m horizontally for longer
            // than EnoughFor, with the fire point and every wreck out of his sight.
            bool far2 = Flat(Me() - fireAt).sqrMagnitude > 380f * 380f;
            _farFor = far2 ? _farFor + dt : 0f;
            if (_farFor > EnoughFor && !InSight(fireAt + Vector3.up * 2f) && !AnyWreckSeen()) {
                Clear("he's a long way off", false);
                dead = true;
            }
        }
        void PackUp(string why) {
            _packing = true;
            _packAt = _t;
            _waterOn = false;
            _charged = false;
            // The pump loop goes back to the quiet idle loop, as in DropLine. Then every hand that
            // is not staying starts its homeward stages at 0.
            if (_engine != null && _engine.root != null && _engine.motorClip == "fire_pump") {
                if (_engine.motor != null) {
                    Object.Destroy(_engine.motor.gameObject);
                }
                _engine.motorClip = "car_eng_idle";
                _engine.motor = Loop(_engine.root, "car_eng_idle", 4f, 80f, out _engine.motorLp);
                if (_engine.motor != null) {
                    _engine.motor.pitch = Quiet;
                }
            }
            Debug.Log(Mark + why + " at (" + fireAt.x.ToString("0") + ", " + fireAt.z.ToString("0") + "): they pack up" +
                (_waterAt > 0f ? " (" + (_t - _waterAt).ToString("0") + " s of water)" : ""));
            foreach (var h in _hands) {
                if (!Stays(h)) {
                    h.homeward = true;
                    h.back = 0;
                }
            }
        }
        /// <summary>
        /// Stage 0 drops gear. A layer with a line out walks it back (stages 5 and 6) before
        /// joining the rest. Stage 1 waits, then walks to the car door. Stage 2 opens the door.
        /// Stage 3 boards after 0.4 s. Stage 9 is the end.
        /// </summary>
        void Homeward(Hand h) {
            switch (h.back) {
                case 0:
                    h.crouch = 0f;
                    if (h.role == Role.Nozzle) {
                        _nozzleHeld = false;
                    }
                    if (h.carry != null) {
                        Object.Destroy(h.carry.gameObject);
                        h.carry = null;
                    }
                    if (h.role == Role.Layer) {
                        if (_lineLaid || _laid > 0.8f) {
                            var back = new List<Vector3>(24);
                            // Takes every sixth route point from the end backward, offset 0.3
                            // along _az, and finishes at the crosslay spot.
                            for (int i = _route.Count - 1; i >= 0; i -= 6) {
                                back.Add(Ground(_route[i] + _az * 0.3f));
                            }
                            back.Add(_crosslay);
                            WalkMarks(h, back, _engine != null && _engine.root != null
                                ? SwingStoreResponders.YawOf(_engine.root.position - _crosslay)
                                : SwingStoreResponders.YawOf(_ax));
                            _lineLaid = false;
                            h.back = 5;
                        } else {
                            if (_bundle != null) {
                                Object.Destroy(_bundle.gameObject);
                                _bundle = null;
                            }
                            _laid = 0f;
                            h.backAt = _t + (h.role == Role.Nozzle || h.role == Role.Backup ? AmbTankR : 0f);
                            h.back = 1;
                        }
                    } else {
                        // Nozzle and backup wait an extra AmbTankR before heading back; others
                        // leave at once.
                        h.backAt = _t + (h.role == Role.Nozzle || h.role == Role.Backup ? AmbTankR : 0f);
                        h.back = 1;
                    }
                    break;
                case 1:
                    if (_t < h.backAt) {
                        break;
                    }
                    // With no car left, the hand stands down on foot. With a loose car it waits in
                    // this stage.
                    if (h.car == null || h.car.root == null || h.car.gone) {
                        StandDown(h);
                        h.back = 9;
                        break;
                    }
                    if (h.car.loose) {
                        break;
                    }
                    Vector3 door = DoorAt(h.car, h.door);
                    GoTo(h, door, SwingStoreResponders.YawOf(h.car.root.position - door));
                    h.back = 2;
                    break;
                case 2:
                    if (!Arrived(h, 0.9f) || !Able(h)) {
                        break;
                    }
                    OpenDoor(h.car, h.door, false);
                    h.backAt = _t;
                    h.back = 3;
                    break;
                case 3:
                    if (_t - h.backAt < 0.4f) {
                        break;
                    }
                    StandDown(h);
                    // Only seat 0 takes the wheel, and only in a car with a shell that is not
                    // stuck.
                    if (h.car.shell != null && h.seat == 0 && !h.car.stuck) {
                        h.car.driverIn = true;
                        h.car.wheel = h;
                    }
                    h.back = 9;
                    break;
                case 5: {
                        Vector3 feet = Feet(h);
                        float fit = _laid;
                        // As the layer walks back, _laid is trimmed to 0.3 past the smallest
                        // _routeAt among route points within 1.4 m of his feet. It never grows and
                        // never drops below 0, so the hose shortens behind him.
                        for (int i = 0; i < _route.Count; i++) {
                            if (Flat(_route[i] - feet).sqrMagnitude < 1.4f * 1.4f) {
                                fit = Mathf.Min(fit, _routeAt[i]);
                            }
                        }
                        _laid = Mathf.Max(0f, Mathf.Min(_laid, fit + 0.3f));
                        if (!Arrived(h, 0.8f)) {
                            break;
                        }
                        _laid = 0f;
                        h.backAt = _t + 0.9f;
                        h.back = 6;
                        break;
                    }
                case 6:
                    if (_t >= h.backAt) {
                        h.back = 1;
                    }
                    break;
            }
        }
        /// <summary>
        /// Gives the point the nozzle is held at, 0.45 m toward the aim. Its height is 1 m, lowered
        /// by up to 0.38 m at full crouch.
        /// </summary>
        Vector3 NozzleAt(Hand h) {
            SwingBystanders.Civ c = h.c;
            Vector3 feet = c.postPos / U;
            Vector3 aim = SwingStoreResponders.Flat(_aimNow - feet);
            // An aim almost straight down or at the feet falls back to _az, so Normalize never
            // gets a zero vector.
            if (aim.sqrMagnitude < 0.0001f) {
                aim = _az;
            }
            aim.Normalize();
            Vector3 want = feet + Vector3.up * (1f - 0.38f * Mathf.Clamp01(h.crouch)) + aim * 0.45f;
            Vector3? at = HandsOf(h);
            if (at == null) {
                return want;
            }
            Vector3 fwd = new Vector3(Mathf.Sin(c.facing), 0f, Mathf.Cos(c.facing));
            // The result blends from the held point toward want as the facing drifts off the aim.
            // At 35 degrees or less the held point is used, at 75 or more want is used. At 55 it
            // is halfway.
            float a = Vector3.Angle(fwd, aim);
            return Vector3.Lerp(at.Value + fwd * 0.3f + Vector3.up * MotorLevel, want,
                Mathf.InverseLerp(35f, 75f, a));
        }
    }
}
}
