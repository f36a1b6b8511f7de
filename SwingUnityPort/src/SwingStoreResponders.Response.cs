using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders
    {
        private sealed partial class Response
        {
            // === Answering the fall-out: the damaged car, the person knocked off the plaza, the people in it #

            // A response car that has been knocked about: burning, shot out, thrown loose, and where it comes to rest. #
            private void Knocked(Truck tr)
            {
                SwingVan v = tr.van;
                // An uninitialized van is put away before any of its shell is looked at.
                if (!v.initialized) // packed away with the van: nothing left of it to follow
                {
                    PutAway(tr, "gone under in the sea: put away");
                    return;
                }
                // A burning car is stranded only once: burnt is set first, and its motor sound
                // object is destroyed and its clip cleared so it stops sounding.
                if (!tr.burnt && SwingCarFire.Burning(v.Shell)) // alight
                {
                    tr.burnt = true;
                    if (tr.motor != null)
                    {
                        UnityEngine.Object.Destroy(tr.motor.gameObject);
                        tr.motor = null;
                    }
                    tr.motorClip = null;
                    Strand(tr, "alight");
                }
                else if (!tr.stuck && SwingCarDamage.Dead_(v.Shell))
                {
                    Strand(tr, "its engine shot out");
                }
                // A van counts as loose while it is free, unless it is a wreck that has come to
                // rest beyond AmbTankR; a wreck's rest at or under AmbTankR still counts as loose.
                bool loose = v.loose && (!v.wrecked || !(v.rest > AmbTankR));
                if (loose && !tr.loose)
                {
                    // Loose is set once on the change, so the blocker rebuild, the speed reset and
                    // the log happen only at the moment it is knocked free, not every frame.
                    tr.loose = tr.thrown = true;
                    _anyWreck = true;
                    _blockersDirty = true;
                    // Parked, leaving and reverse are cleared, and speed zeroed, so its own
                    // driving does not fight the free body; Park sets it up again once it settles.
                    tr.parked = tr.leaving = tr.reverse = false;
                    tr.v = tr.lastV = 0f;
                    Debug.Log(Mark + tr.name + " knocked loose: its own free body has it till it's at rest");
                    if (tr == _engine)
                        DropLine("knocked out of its place");
                }
                else if (!loose && tr.loose)
                {
                    // Coming to rest: checked only on the loose-to-still change, so the stranding
                    // and re-parking run once.
                    tr.loose = false;
                    if (v.wrecked)
                        Strand(tr, "a wreck where it was thrown");
                    // An up vector with y above 0.94 (tilted less than about 20 degrees) sits on
                    // its wheels and is settled; anything more tipped is hugged to the street
                    // height under it instead.
                    if (tr.root.up.y > 0.94f)
                        SwingCarShadow.Settle(v.Shell);
                    else
                    {
                        // The root position is scaled by U to city units before the street surface
                        // is sampled, and the height taken from it replaces y.
                        Vector3 grip = tr.root.position * U;
                        grip.y = SwingCityBoxes.StreetSurfaceHeightAt(grip.x, grip.z);
                        SwingCarShadow.Hug(v.Shell, grip);
                    }
                    Park(tr, tr.stuck ? "a wreck, where it was thrown to" : "where it was knocked to");
                    if (tr == _engine)
                    {
                        // The engine being thrown loose dropped the line, so a drivable engine
                        // reruns it; a stuck one at a fire with no store left packs the response
                        // up, once, guarded by _packing.
                        if (!tr.stuck)
                            Rerun();
                        else if (!store && fire && !_packing)
                            PackUp("the engine's a wreck where it was thrown: nothing to put water on it with");
                    }
                }
                // While loose, the shadow follows the body every frame, in city units.
                if (tr.loose) // where it's actually got to
                    SwingCarShadow.Hug(v.Shell, tr.root.position * U);
            }

            // The ambulance's away (gone, loose, or burnt) #
            bool AmbulanceAway => _amb == null || _amb.root == null || _amb.gone || _amb.loose || _amb.burnt;

            // == Traffic police ================ #

            // The officer walks to the traffic spot and takes up his post there. #
            private void Traffic(Hand h)
            {
                // Step 1 sets the walk once and moves to step 2, so GoTo is not reissued every
                // frame; step 3 marks him at his post.
                if (h.step == 1)
                {
                    GoTo(h, _trafficSpot, _trafficYaw);
                    h.step = 2;
                }
                else if (h.step == 2 && Arrived(h, 0.6f))
                    h.step = 3;
            }

            // == Tape and cones: the police line strung either side of the store's front, and then the tape #

            // The cones are laid one by one along both lines, the tape running over them; then the officer steps
            // back off the line. #
            void TapeMan(Hand h)
            {
                switch (h.step)
                {
                    // Step 1 runs once: spots are worked out, the cone holder is made only if
                    // absent, and the officer carries a cone and the tape roll.
                    case 1:
                        ConeSpots();
                        _coneNext = 0;
                        if (_cones == null)
                        {
                            _cones = new GameObject("Cones").transform;
                            _cones.SetParent(_root, false);
                        }
                        h.carry = Carried("Cone (carried)", ConeProp(_root));
                        _roll = Carried("Tape roll", TapeRollProp(_root));
                        h.step = 2;
                        NextCone(h);
                        break;
                    case 2:
                        NextCone(h);
                        break;
                    case 3:
                        // The crouch waits for both arrival and Able, so a hindered officer holds
                        // here instead of laying a cone.
                        if (Arrived(h, 0.6f) && Able(h))
                        {
                            h.crouch = 0.85f;
                            h.since = _t;
                            h.step = 4;
                        }
                        break;
                    case 4:
                        // Crouch held 0.6 s before the cone goes down, then 0.4 s standing before
                        // the next walk.
                        if (_t - h.since < 0.6f)
                            break;
                        PlaceCone(_coneNext);
                        h.crouch = 0f;
                        // _coneNext moves on only after a cone is placed, so NextCone walks to the
                        // following spot and sends him to step 6 when the list is used up.
                        _coneNext++;
                        h.since = _t;
                        h.step = 5;
                        break;
                    case 5:
                        if (_t - h.since < 0.4f)
                            break;
                        h.step = 2;
                        NextCone(h);
                        break;
                    case 6: // the cones are down
                        if (h.carry != null)
                        {
                            UnityEngine.Object.Destroy(h.carry.gameObject);
                            h.carry = null;
                        }
                        if (_roll != null)
                        {
                            UnityEngine.Object.Destroy(_roll.gameObject);
                            _roll = null;
                        }
                        // Every ribbon is finished here, even one a last cone left live, so
                        // TapeMeshes builds each one a final time.
                        foreach (Tape z in _tapes)
                            z.live = false; // the line's complete
                        if (_cones != null)
                            Bake(_cones, null, null, null);
                        Debug.Log("[SWING] responders · the tape's up across the pavement either side of the store's front ("
                                  + _coneSpots.Count + " cones), the door left clear");
                        // The Tape steps back off the line.
                        float zx = Mathf.Max(_zEdge * 0.5f, -3.2f);
                        Vector3 fromxt = Pg(_xTapeW - 0.75f, zx);
                        GoTo(h, fromxt, YawOf(-_ax));
                        h.step = 7;
                        break;
                    case 7:
                        if (Arrived(h, 0.6f))
                            h.step = 8;
                        break;
                }
            }

            // Off to the next cone's spot, or on to the tape once every cone is down. #
            void NextCone(Hand h)
            {
                if (_coneNext >= _coneSpots.Count) // the cones are down: the tape runs across them
                {
                    h.step = 6;
                    return;
                }
                Vector3 spot = _coneSpots[_coneNext];
                // He stands 0.45 m off the cone along the street axis, on the side away from the
                // other line, and 0.45 m back towards the store, facing the cone.
                Vector3 side = _ax * (_coneLine[_coneNext] == 0 ? -0.45f : 0.45f);
                GoTo(h, spot - _az * 0.45f + side, YawOf(-side));
                h.step = 3;
            }

            // Where the cones go: for each line the inner end is the first clear spot walked out from the store's
            // front, the outer end near the edge but at least 0.8 m past the inner end; cones are spread evenly
            // between them. #
            void ConeSpots()
            {
                _coneSpots.Clear(); _coneLine.Clear();
                for (int line = 0; line < 2; line++)
                {
                    float x = line == 0 ? _xTapeE : _xTapeW;
                    // The inner end defaults to -1.85 when no spot from -0.45 out, in steps of
                    // 0.35, is clear.
                    float inner = -1.85f;
                    for (float z = -0.45f; z >= -1.85f; z -= 0.35f)
                        if (StandClear(Pg(x, z))) { inner = z; break; }
                    float outer = _zEdge + 0.32f;
                    // The outer end is pulled in so a line is always at least 0.8 m long.
                    if (outer > inner - 0.8f) outer = inner - 0.8f;
                    // At least two cones per line, spaced no more than SecondCar apart: a 2 m line
                    // with SecondCar of 0.9 gives ceil(2.22)+1 = 4 cones.
                    int n = Mathf.Max(2, Mathf.CeilToInt((inner - outer) / SecondCar) + 1);
                    for (int i = 0; i < n; i++)
                    {
                        float t = (float)i / (n - 1);
                        // Line 0 is laid inner to outer and line 1 outer to inner, so the officer
                        // ends line 0 at the edge and starts line 1 there.
                        float z = line == 0 ? Mathf.Lerp(inner, outer, t) : Mathf.Lerp(outer, inner, t);
                        _coneSpots.Add(Pg(x, z));
                        _coneLine.Add(line);
                    }
                }
            }

            // A cone goes down: its base on the pavement, a random turn, and the cone sound.  The first cone of a line
            // starts a fresh ribbon; the tape runs over each cone, and the last cone of the line ends it. #
            void PlaceCone(int i)
            {
                // An out-of-range index places nothing.
                if (i < 0 || i >= _coneSpots.Count)
                    return;
                Transform c = ConeProp(_cones);
                c.position = _coneSpots[i];
                c.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 90f), 0f);
                SwingSfx.Scene("cone_down", _coneSpots[i] + Vector3.up * 0.2f, Quiet, 3f, 22000f);
                int line = _coneLine[i];
                // A cone starts a ribbon when it is the first overall or the line number changes
                // from the one before; the end check mirrors this with the next cone.
                bool starts = i == 0 || _coneLine[i - 1] != line;
                Tape t = null;
                // The last live ribbon found is the one the cone is added to.
                for (int k = 0; k < _tapes.Count; k++)
                    if (_tapes[k].live)
                        t = _tapes[k];
                if (starts) // this cone starts the line: a fresh ribbon down from here
                {
                    // Starting a line closes any ribbon still live, so only one ribbon runs out at
                    // a time.
                    foreach (Tape z in _tapes)
                        z.live = false;
                    t = new Tape { live = true };
                    t.t = new GameObject("Police tape").transform;
                    t.t.SetParent(_root, false);
                    MeshFilter mf = t.t.gameObject.AddComponent<MeshFilter>();
                    MeshRenderer mr = t.t.gameObject.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = TapeMaterial();
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    t.mesh = new Mesh { name = "Police tape" };
                    t.mesh.MarkDynamic();
                    mf.sharedMesh = t.mesh;
                    // The mesh is recorded in _made so it can be destroyed with the scene's other
                    // generated assets.
                    _made.Add(t.mesh);
                    _tapes.Add(t);
                    SwingSfx.Scene("tape_pull", _coneSpots[i] + Vector3.up * 0.8f, Quiet, 3f, 22000f); // the roll paying out
                }
                if (t != null)
                    t.at.Add(_coneSpots[i] + Vector3.up * 0.69f); // the ribbon over the cone's top
                // The ribbon is closed when this is the last cone or the next one belongs to the
                // other line.
                if ((i == _coneSpots.Count - 1 || _coneLine[i + 1] != line) && t != null) // the line's end: the ribbon is done this side
                    t.live = false;
            }

            // The tape meshes: a live ribbon is rebuilt each time (running out to the Tape's wrist); a finished one is
            // built once. #
            void TapeMeshes()
            {
                var tm = Of(Role.Tape);
                SwingProceduralRig rg = tm != null ? RigOf(tm) : null;
                for (int i = 0; i < _tapes.Count; i++)
                {
                    Tape t = _tapes[i];
                    if (t.mesh == null)
                        continue;
                    // With the taping officer gone there is no wrist to run to, so the ribbon is
                    // closed where the cones stand.
                    if (t.live && tm == null)
                        t.live = false; // the Tape's gone: the tape's final
                    // A ribbon is rebuilt while live, while its mesh is empty, while it has under
                    // two points, or until it is recorded as built; after that a finished ribbon
                    // is left alone.
                    if (t.live || t.mesh.vertexCount <= 0 || t.at.Count < 2 || !_tapeBuilt.Contains(t))
                    {
                        var pts = new List<Vector3>(t.at);
                        if (t.live && rg != null && rg.BoneWristR != null)
                            pts.Add(rg.BoneWristR.position); // the Tape's running it out from his wrist
                        BuildTape(t.mesh, pts);
                        if (!t.live)
                            _tapeBuilt.Add(t);
                    }
                }
            }

            // == The person knocked off the plaza: a blanket over them, then the Medic's work on a body =========== #

            // Someone dropped on the plaza: 1 = the clerk, 2 = a customer, 3 = #4 (taken by an officer rather than
            // given a blanket).  Each person is noted only once. #
            public void OnDown(int who, SwingActor a)
            {
                if (!live || a == null)
                    return;
                // #4 is never given a blanket; he is noted only when SavedFour holds, and a second
                // call just resets his down time.
                if (who == 3)
                {
                    if (!SwingStoreFire.SavedFour)
                        return;
                    _fourA = a;
                    _fourDownAt = _t;
                    Debug.Log("[SWING] responders · #4 down on the plaza out the back" + (PoliceParked ? ": an officer's going round for him" : ": he'll keep till the police are here"));
                    return;
                }
                // One entry per actor, so being knocked down again does not add another rescue.
                foreach (Rescued q in _rescued)
                {
                    if (q.a == a)
                        return; // already down once
                }
                _rescued.Add(new Rescued { who = who, a = a, downAt = _t });
                Debug.Log(Mark + (who == 1 ? "the clerk" : "the customer") + " down on the pavement off the line: "
                          + (called ? "someone's going to them with a blanket" : "they'll be seen to when the responders are here"));
            }

            // Someone waiting out on the paving: the nearest free officer takes them a blanket (see Tend). #
            void Rescue()
            {
                for (int i = 0; i < _rescued.Count; i++)
                {
                    Rescued r = _rescued[i];
                    // Skipped: gone, down, already blanketed, or with an officer still on the way.
                    if (r.a == null || r.a.Down || r.blanket != null)
                        continue;
                    if (r.tender != null && !r.tender.dead && r.tender.with == r)
                        continue;
                    Hand pick = null;
                    float best = float.MaxValue;
                    // Only the captain, the taping officer and the radio officer tend, and each
                    // only once done with his own step; the radio officer is held back while #4 is
                    // waiting for him.
                    foreach (Hand h in new[] { Of(Role.Captain), Of(Role.Tape), Of(Role.Radio) })
                    {
                        if (h == null || h.inCar || h.with != null || h.arresting || h.homeward || !Able(h))
                            continue;
                        if (h == Of(Role.Captain) && h.step < 3) continue;
                        if (h == Of(Role.Tape) && h.step < 8) continue;      // still taping off
                        if (h == Of(Role.Radio) && (h.step < 3 || _fourA != null)) continue; // not while #4 is his to take
                        // Squared flat distance is enough for picking the nearest.
                        float d = Flat(Feet(h) - r.a.Feet).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            pick = h;
                        }
                    }
                    if (pick != null)
                    {
                        r.tender = pick;
                        pick.with = r;
                        pick.tend = 0;
                        pick.tendAt = _t;
                        Debug.Log(Mark + pick.name.ToLowerInvariant() + " goes to " + (r.who == 1 ? "the clerk" : "the customer") + " with a blanket");
                    }
                }
            }

            // The officer fetches a blanket (from the engine's roll-up or the car's rear kerb-side door), kneels and
            // drapes it over the person, then waits until the Medic has taken over. #
            private void Tend(Hand h)
            {
                Rescued r = h.with;
                // The person gone or down ends the tending: the officer goes back to step 1 (the
                // taping officer to his step-back spot) and drops only a blanket he carries, not
                // other props.
                if (r == null || r.a == null || r.a.Down)
                {
                    h.with = null;
                    h.crouch = 0f;
                    h.step = 1;
                    if (h.role == Role.Tape)
                    {
                        GoTo(h, Pg(_xTapeW - 0.75f, Mathf.Max(_zEdge * 0.5f, -3.2f)), YawOf(-_ax));
                        h.step = 7;
                    }
                    if (h.carry != null && h.carry.name.StartsWith("Blanket"))
                    {
                        UnityEngine.Object.Destroy(h.carry.gameObject);
                        h.carry = null;
                    }
                    return;
                }
                switch (h.tend)
                {
                    case 0: // walk across to the blanket
                        if (h.carry != null)
                        {
                            UnityEngine.Object.Destroy(h.carry.gameObject);
                            h.carry = null;
                        }
                        // The captain gets the blanket from the engine's roll-up; other officers
                        // from their car's rear kerb-side door. With no car they fetch it on the
                        // spot.
                        if (h.role == Role.Captain && !EngineAway)
                            GoTo(h, _compSpot, YawOf(_engine.root.position - _compSpot));
                        else
                        {
                            if (h.role == Role.Captain)
                            {
                                // The engine's away: no roll-up to walk to.
                                h.crouch = 0f;
                                // Setting tendAt a second back makes case 2's one-second wait
                                // already over, so the blanket appears at once.
                                h.tendAt = _t - 1f;
                                h.tend = 2;
                                break;
                            }
                            if (h.car != null && h.car.root != null && !h.car.gone) // the car's own kit: round to the kerb
                            {
                                int rk = RearKerbDoor(h.car);
                                Vector3 door = DoorAt(h.car, rk);
                                GoTo(h, door, YawOf(h.car.root.position - door));
                            }
                        }
                        h.crouch = 0f;
                        h.tend = 1;
                        break;
                    case 1: // reached the truck/car
                        if (Arrived(h, 0.9f) && Able(h))
                        {
                            if (h.role == Role.Captain)
                            {
                                if (!EngineAway)
                                {
                                    _engine.rollTo = 1f;
                                    SwingSfx.Scene("truck_rollup", ChestOf(h), Quiet, 4f, 22000f);
                                }
                            }
                            else if (h.car != null && h.car.root != null && !h.car.gone)
                                OpenDoor(h.car, RearKerbDoor(h.car), false);
                            h.tendAt = _t;
                            h.tend = 2;
                        }
                        break;
                    case 2: // a beat, then the blanket's taken out
                        if (_t - h.tendAt < 1.0f)
                            break;
                        h.carry = Carried("Blanket (folded)", FoldedBlanket(_root));
                        if (h.role == Role.Captain && _engine != null)
                            _engine.rollTo = 0f; // down again behind him
                        // He kneels 0.62 m to one side of the person, on the side KneelSide picks,
                        // and 0.05 m forward, on the ground.
                        Vector3 kneel = Ground(r.a.transform.TransformPoint(new Vector3(KneelSide(r) * 0.62f, 0f, 0.05f)));
                        GoTo(h, kneel, YawOf(r.a.Feet - kneel));
                        h.tend = 3;
                        break;
                    case 3: // at their side: kneel down and drape it over
                        if (Arrived(h, 0.6f) && Able(h))
                        {
                            h.crouch = 0.9f;
                            h.tendAt = _t;
                            h.tend = 4;
                        }
                        break;
                    case 4:
                        if (_t - h.tendAt < 0.8f)
                            break;
                        if (h.carry != null)
                        {
                            UnityEngine.Object.Destroy(h.carry.gameObject);
                            h.carry = null;
                        }
                        if (r.blanket == null)
                            r.blanket = DrapeBlanket(r.a);
                        SwingSfx.Scene("cloth_turn", r.a.Chest, Quiet, 3f, 22000f);
                        Debug.Log(Mark + h.name.ToLowerInvariant() + " down beside " + (r.who == 1 ? "the clerk" : "the customer") + ", the blanket round them");
                        h.tendAt = _t;
                        h.tend = 5;
                        break;
                    case 5:
                        // The blanket is held 12 s before he stands; he then waits till a Medic
                        // has reached tend 4 before handing over.
                        if (_t - h.tendAt < 12f)
                            break;
                        h.crouch = 0f;
                        h.tend = 6;
                        break;
                    case 6:
                        if (r.medic != null && !r.medic.dead && r.medic.tend >= 4)
                        {
                            h.with = null;             // hand the person over
                            // The taping officer returns to his step-back spot at step 7, as after
                            // the cones; others start again from step 1.
                            if (h.role == Role.Tape)
                            {
                                float zx = Mathf.Max(_zEdge * 0.5f, -3.2f);
                                Vector3 fromxt = Pg(_xTapeW - 0.75f, zx);
                                GoTo(h, fromxt, YawOf(-_ax)); h.step = 7;
                            }
                            else
                                h.step = 1;
                        }
                        break;
                }
            }

            // The rear kerb-side door of the car (never the traffic side).
            int RearKerbDoor(Truck tr) => tr.doorOut[2].x * KerbSide(tr) > 0f ? 2 : 3;

            #region #4: rounding the side, taking him to the back seat, and driving him away

            // A free police officer (no firefighter or Medic), nearest #4 when there is one. #
            Hand FreeOfficer()
            {
                Hand bestH = null;
                float best = float.MaxValue;
                foreach (Hand h in _hands)
                {
                    if (h.fire || h.role == Role.Medic) continue;
                    if (h.dead || h.inCar || h.arresting || h.with != null || h.homeward || !Able(h)) continue;
                    // The taping officer is free only from step 8, others from step 3.
                    if (h.step < (h.role == Role.Tape ? 8 : 3)) continue; // not yet done with their own work
                    // With no #4 every distance is 0, so the first free officer wins.
                    float d = _fourA != null ? Flat(Feet(h) - _fourA.Feet).sqrMagnitude : 0f;
                    if (d < best) { best = d; bestH = h; }
                }
                return bestH;
            }

            // Keeping pace with a moving actor (the man in cuffs): a mark just behind him and to the side. #
            void Follow(Hand h, SwingActor who)
            {
                Vector3 fw = who.transform.forward; fw.y = 0f;
                // A near-zero forward falls back to the street axis.
                fw = fw.sqrMagnitude > 0.0001f ? fw.normalized : _ax;
                // The mark is 0.9 m behind him and 0.35 m to his left, on the ground.
                Vector3 goal = Ground(who.Feet - fw * 0.9f + new Vector3(-fw.z, 0f, fw.x) * 0.35f);
                h.marks.Clear(); h.marks.Add(goal); h.mark = 0;
                h.markYaw = YawOf(fw);
            }

            // The arrest of #4: an officer goes round the side of the store to him, he turns and is cuffed, is walked
            // back round to the cruiser's rear kerb-side door and put in; then an officer gets in to drive and the
            // cruiser leaves.  If the officer drops out another free one takes over; with none left, or #4 gone or
            // down, the arrest is called off. #
            void Arrest(float dt)
            {
                if (_fourA == null)
                {
                    // Stages 9 and up are the drive away, which goes on without #4 being tracked.
                    if (_arrest >= 0 && _arrest < 9) Unarrest("he's gone");
                    return;
                }
                if (_fourA.Down)
                {
                    Unarrest("he's down");
                    return;
                }
                // Up to stage 8 a dead, missing or seated officer is replaced; in stage 0 the new
                // one is sent the whole way round again.
                if (_arrest >= 0 && _arrest < 9 && (_cop == null || _cop.dead || _cop.inCar))
                {
                    Hand next = FreeOfficer();
                    if (next == null)
                    {
                        Unarrest("no officer left to take him");
                        return;
                    }
                    if (_cop != null) _cop.arresting = false;
                    _cop = next; next.arresting = true; next.crouch = 0f;
                    Debug.Log(Mark + next.name.ToLowerInvariant() + " takes the arrest over");
                    if (_arrest == 0)
                    {
                        var again = new List<Vector3>(_round) { ByFour() };
                        WalkMarks(next, again, YawOf(_fourA.Feet - again[again.Count - 1]));
                        _arrestAt = _t;
                    }
                }
                if (_arrest == -1)
                {
                    // The arrest waits for the cruiser to be parked and not leaving.
                    if (_p1 == null || !_p1.parked || _p1.leaving) return;
                    // Held off while the cutscene plays, until the store is clear, and for a moment after he's down. #
                    if (SwingCutscene.Playing || !SwingJewelryStore.Out(Me(), 0.6f) || _t - _fourDownAt < 2f) return;
                    Hand cop = Of(Role.Radio); // the Radio first
                    // The radio officer is tried first and any free officer otherwise; TakeFour is
                    // only called once an officer is found.
                    if (cop == null || cop.inCar || cop.step < 3 || cop.with != null || !Able(cop)) cop = FreeOfficer();
                    if (cop == null) return;
                    SwingActor man = SwingStoreFire.TakeFour();
                    if (man == null) return;
                    _fourA = man; _cop = cop; cop.arresting = true; cop.crouch = 0f;
                    _fourBody = new Body(man);
                    if (!RoundTheSide(man.Feet))
                        Debug.Log("[SWING] responders · nothing clear round either side of the store: the officer goes round the right-hand side anyway");
                    var path = new List<Vector3>(_round) { ByFour() };
                    WalkMarks(cop, path, YawOf(man.Feet - path[path.Count - 1]));
                    _arrest = 0; _arrestAt = _t;
                    Debug.Log("[SWING] responders · an officer goes round the side of the store for #4 (" + path.Count + " marks)");
                    return;
                }
                Hand c = _cop;
                switch (_arrest)
                {
                    case 0: // the officer's come round to him: face to face
                        // After 45 s the officer faces him wherever he has got to, so a blocked
                        // walk cannot stall the arrest.
                        if (!Arrived(c, 0.9f) && _t - _arrestAt < 45f) break;
                        Face(c, YawOf(_fourA.Feet - Feet(c)));
                        Hand faceCop = c;
                        // faceCop is a copy so the look still aims at this officer if _cop is
                        // later replaced; with him gone #4 looks at his own head.
                        _fourA.LookAt(() => faceCop != null && faceCop.c != null ? ChestOf(faceCop) + Vector3.up * 0.35f : _fourA.Head, 0.4f, 200f);
                        _arrest = 1; _arrestAt = _t;
                        break;
                    case 1:
                        if (_t - _arrestAt < 1.4f) break; // the look, then he turns away
                        Vector3 back = Flat(_fourA.Feet - Feet(c));
                        if (back.sqrMagnitude < 0.01f) back = _ax;
                        _fourA.TurnTo(YawOf(back), 0.8f);
                        _arrest = 2; _arrestAt = _t;
                        break;
                    case 2:
                        if (_t - _arrestAt < 1.1f) break;
                        _fourBody.Hands(At(_fourA, new Vector3(-0.07f, 0.98f, -0.24f)), At(_fourA, new Vector3(0.07f, 0.98f, -0.24f)));
                        _fourBody.poleL = new Vector3(-1f, -0.2f, -0.6f); _fourBody.poleR = new Vector3(1f, -0.2f, -0.6f);
                        _arrest = 3; _arrestAt = _t;
                        break;
                    case 3:
                        if (_t - _arrestAt < 0.9f) break;
                        SwingSfx.Scene("handcuffs", _fourA.Chest - Vector3.up * 0.3f, Quiet, 3f, 22000f);
                        _cuffs = Cuffs(_fourA); // the cuffs clap on - then round and into the car
                        _arrest = 4; _arrestAt = _t;
                        Debug.Log("[SWING] responders · #4 cuffed on the plaza");
                        break;
                    case 4:
                        if (_t - _arrestAt < 0.9f) break;
                        _carDoor = RearKerbDoor(_p1);
                        var reach = new List<Vector3>(8);
                        // The way round is walked back in reverse, ending at the cruiser's rear
                        // kerb-side door.
                        for (int i = _round.Count - 1; i >= 0; i--) reach.Add(_round[i]);
                        reach.Add(DoorAt(_p1, _carDoor));
                        _fourA.LookAway(0f);
                        _fourA.Walk(reach, 0.95f);                         // the cuffed man walked back round to the car
                        _arrest = 5; _arrestAt = _t;
                        break;
                    case 5:
                        Follow(c, _fourA);
                        // He is put in after RideSeenIn even if his walk has not arrived.
                        if (!_fourA.Arrived && _t - _arrestAt < RideSeenIn) break;
                        OpenDoor(_p1, _carDoor, true);
                        _fourA.TurnTo(_p1.root.position + Vector3.up);
                        Face(c, YawOf(_p1.root.position - Feet(c)));
                        _arrest = 6; _arrestAt = _t;
                        break;
                    case 6:
                        if (_t - _arrestAt < 0.8f) break;
                        _fourBody.Down(Duck, 0.45f);
                        _arrest = 7; _arrestAt = _t;
                        break;
                    case 7:
                        if (_t - _arrestAt < 0.75f) break;
                        _fourA.Show(false);
                        if (_cuffs != null) _cuffs.gameObject.SetActive(false);
                        _p1.openTo[_carDoor] = 0f; _p1.shutAt[_carDoor] = -1f;     // the door shuts behind him
                        SwingSfx.Scene("car_door_shut", DoorAt(_p1, _carDoor) + Vector3.up, Quiet, 4f, 22000f);
                        Debug.Log("[SWING] responders · #4 arrested, in the back of the car");
                        _arrest = 8; _arrestAt = _t;
                        break;
                    case 8: // the cruiser waits a beat, then a driver goes to it
                        if (_t - _arrestAt < SirensAfter) break;
                        // A stuck cruiser calls the arrest off rather than waiting for a driver.
                        if (_p1.stuck) { Unarrest("the car he's in goes nowhere again (" + _p1.stuckWhy + "): nobody drives him away"); break; }
                        Hand drv = _cop != null && !_cop.dead && !_cop.inCar ? _cop : FreeOfficer();
                        if (drv == null) break;
                        _cop = drv;
                        drv.arresting = true;
                        // The driver uses door 0 when the kerb side is positive, else door 1.
                        int side = KerbSide(_p1) > 0f ? 0 : 1;
                        Vector3 dr = DoorAt(_p1, side);
                        GoTo(drv, dr, YawOf(_p1.root.position - dr));
                        _arrest = 9; _arrestAt = _t;
                        break;
                    case 9:
                        // Losing the driver or the car getting stuck drops back to stage 8 to find
                        // another.
                        if (_cop == null || _cop.dead || _p1.stuck) { _arrest = 8; break; }
                        if (!Arrived(_cop, 1.0f) && _t - _arrestAt < 25f) break;
                        if (!Able(_cop)) break;
                        OpenDoor(_p1, KerbSide(_p1) > 0f ? 0 : 1, false);
                        StandDown(_cop);
                        _p1.driverIn = true; _p1.wheel = _cop;                    // the officer's steering now
                        _arrest = 10; _arrestAt = _t;
                        break;
                    case 10:
                        if (_t - _arrestAt < Enough) break;
                        _p1.goneNote = ", #4 in the back";
                        StartLeave(_p1, "with #4 in the back");
                        // 11 is past every case, so the arrest is over; Unarrest ignores it.
                        _arrest = 11;                                // done
                        break;
                }
            }

            // A spot a short step from #4 towards the end of the way round (or along the street's axis). #
            Vector3 ByFour()
            {
                // With no way round, the direction is along the street axis; a near-zero one also
                // falls back to it.
                Vector3 d = Flat((_round.Count > 0 ? _round[_round.Count - 1] : _fourA.Feet + _ax) - _fourA.Feet);
                if (d.sqrMagnitude < 0.01f) d = _ax;
                // The spot is 0.95 m from #4.
                return Ground(_fourA.Feet + d.normalized * 0.95f);
            }

            // The way round the side of the store: lanes at growing distances either side are tried in turn, and the
            // first that's clear all along is used; with none clear it falls back to the lane 5 m out. #
            bool RoundTheSide(Vector3 four)
            {
                _round.Clear();
                Vector2 f = Loc(four);
                // The right-hand side is tried first, each side from 5 m out to 9.6 m.
                foreach (float sgn in new[] { 1f, -1f })
                    foreach (float x in new[] { 5f, 5.6f, 6.4f, 7.3f, 8.4f, 9.6f })
                    {
                        float lane = sgn * x;
                        bool clear = true;
                        // A lane is sampled every 0.8 m from -1.4 to about 18.6; a point passes if
                        // it is clear to stand on, or level within 0.3 of the origin and
                        // unblocked, and a walker can pass.
                        for (float zz = -1.4f; zz <= 18.6f && clear; zz += 0.8f)
                        {
                            Vector3 g = Pg(lane, zz);
                            clear = (StandClear(g) || Mathf.Abs(g.y - _o.y) < 0.3f && !Blocked(g)) && CrowdWalks(g);
                        }
                        if (clear)
                        {
                            _round.Add(Pg(lane, -1.4f)); _round.Add(Pg(lane, 18.9f));
                            // The last mark is 30% of the way from the Brake offset to #4 across,
                            // and at least 18.9 deep, 0.2 past him.
                            _round.Add(Pg(sgn * Brake + (f.x - sgn * Brake) * 0.3f, Mathf.Max(18.9f, f.y + 0.2f)));
                            return true;
                        }
                    }
                _round.Add(Pg(5f, -1.4f)); _round.Add(Pg(5f, 18.9f));
                _round.Add(Pg(Brake, Mathf.Max(18.9f, f.y + 0.2f)));
                return false;
            }

            // Whether a walker can pass at this point: neither a city box nor a walk blocker in the way. #
            static bool CrowdWalks(Vector3 p)
            {
                // Positions are scaled by U into city units before the box and blocker checks.
                float x = p.x * U, z = p.z * U, y = p.y * U;
                if (SwingCityBoxes.BlocksWalker(x, z, y, Enough))
                    return false;
                return !SwingWalkBlockers.Blocked(x, z, y, 1.6f, false);
            }

            // The cruiser #4 was to go away in has been taken: if he's already in it he's put back out at its door,
            // and the arrest is called off. #
            void TakenFromArrest(Truck tr)
            {
                // Only the arrest cruiser matters, and only while the arrest is running.
                if (tr != _p1 || _arrest < 0 || _arrest >= MaxRiding) return;
                // From stage 7 #4 is hidden inside, so he is shown again at the door.
                if (_arrest >= 7 && _fourA != null)
                {
                    _fourA.Place(DoorAt(tr, _carDoor), DoorYaw(tr, _carDoor));
                    _fourA.Show(true);
                }
                // A driver stage drops to 8 so Unarrest does not take it as already driving off.
                if (_arrest >= 9) _arrest = 8;
                Unarrest("he's taken the car #4 was to go away in");
            }

            // The arrest's off: the officer is freed and the cuffs removed
            void Unarrest(string why)
            {
                // Before it starts or once driving, only #4 is let go; nothing else is undone.
                if (_arrest < 0 || _arrest >= 9) { _fourA = null; return; }   // not begun, or already driving off
                Debug.Log("[SWING] responders · the arrest's off: " + why);
                if (_cop != null) { _cop.arresting = false; _cop.step = 1; _cop.marks.Clear(); }
                if (_cop != null && _cop.role == Role.Tape)
                {
                    GoTo(_cop, Pg(_xTapeW - 0.75f, Mathf.Max(_zEdge * 0.5f, -3.2f)), YawOf(-_ax));
                    _cop.step = 7;
                }
                if (_cuffs != null) { UnityEngine.Object.Destroy(_cuffs.gameObject); _cuffs = null; }
                _fourBody = null;
                _fourA = null;
                // MaxRiding marks the arrest as over so it does not start again.
                _arrest = MaxRiding;
            }

            #endregion
        }
    }
}
