/*
 * Prepares and runs the hostile vehicles of the bus job. Prepare is called repeatedly and does at
 * most one costly step per call: it requests looks, loads one audio clip, ensures the bus, or
 * builds one caged pack below the ring. StepWaveTriggers turns route progress, phase and time into
 * an _owed queue of Raid kinds. RaidEyes drains that queue one entry at a time through Make, which
 * places vehicles out of the player's sight. StepRaiders then drives each Raider through its Ride
 * states (In, Pace, Stop, Out, Away, Off), moving live raiders to _goneRaiders once they retire.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort
{
public sealed partial class SwingJobBus : MonoBehaviour
{
        void Prepare()
        {
            // _readyAt throttles the work to one pass per PrepareGap of unscaled time, so it keeps
            // running while game time is paused or scaled.
            if (Time.unscaledTime < _readyAt || !_routeOk || _motor == null) return;
            if (SwingCutscene.Playing || SwingTitleCard.Up || SwingHomeScreen.Active) return;
            _readyAt = Time.unscaledTime + PrepareGap;
            // The pack that just spawned is on the map now: box it again.
            if (_settle >= 0)
            {
                // _settle holds the slot built on the previous pass; that pack is hidden one pass
                // after its creation, and only the slot index is kept.
                if (_ready[_settle] != null) _ready[_settle].gameObject.SetActive(false);
                _settle = -1;
            }
            // Once the job is no longer to do, the requested looks are released and nothing else
            // is prepared.
            if (!SwingJobs.Todo("swing.job.bus"))
            {
                DressAway();
                return;
            }
            // Preparation only goes on while the player is within 260 flat units of the ring
            // point.
            if (Flat(_motor.transform.position - _ringAt) > 260f) return;
            SwingSides.Side ns = SwingJobs.SideNow;
            bool asHero = ns != SwingSides.Side.Shark;
            Dress(0, asHero);
            // Ahead is called at most every 0.25 s, even though Prepare itself may run more often.
            if (Time.unscaledTime >= _aheadAt)
            {
                _aheadAt = Time.unscaledTime + 0.25f;
                _hands.Ahead(Looks);
            }
            // Their sounds, off disk, one per slice.
            if (_clip < _preload.Length)
            {
                // _clip advances even when the load returns null, so a missing clip is skipped
                // rather than retried; the pass returns after each clip.
                var ac = Resources.Load<AudioClip>(_preload[_clip++]);
                if (ac != null) { ac.LoadAudioData(); _clips.Add(ac); }
                return;
            }
            if (_bus == null || _bus.root == null) { EnsureBus(); return; }
            if (ns != _readyFor)
            {
                // Only slot 0 carries the side-dependent man look, so a side change rebuilds slot
                // 0 and leaves the inmate slots as they are.
                if (_ready[0] != null) Destroy(_ready[0].gameObject);
                _ready[0] = null;
                _readyFor = ns;
            }
            for (int i = 0; i < _ready.Length; i++)
            {
                if (_ready[i] != null) continue;
                // A slot whose look is not ready yet is skipped and tried again on a later pass.
                if (!Dress(i, asHero).Ready) continue;
                // The pack is built 40 units below the ring point.
                _ready[i] = MakeCaged(i, asHero, _ringAt + Vector3.down * 40f);
                // One new pack is boxed in per slice.
                _settle = i;
                return;
            }
        }
    /// <summary>
    /// Returns the cached look request for slot i, asking the dresser again when the cache is null
    /// or its request has Gone.
    /// </summary>
    SwingCastDresser.Look Dress(int i, bool hero)
    {
        if (i == 0)
        {
            // The man has one cache entry per side: index 0 for hero, 1 otherwise.
            int m = hero ? 0 : 1;
            if (_manDress[m] == null || _manDress[m].Gone) _manDress[m] = _dress.Want(ManLook(hero));
            // Asking for slot 0 also requests every inmate skin. Indices run from 1 to
            // InmateSkins.Length, and the last one wraps to skin 0 through the modulo below.
            for (int i2 = 1; i2 <= InmateSkins.Length; i2++) Dress(i2, hero);
            return _manDress[m];
        }
        // Skins are shared by index modulo the skin count; with 3 skins, slots 1, 4 and 7 all use
        // skin 1.
        int si = i % InmateSkins.Length;
        if (_skinDress[si] == null || _skinDress[si].Gone) _skinDress[si] = _dress.Want(InmateLook(i));
        return _skinDress[si];
    }

    // Off the street: the looks go, so the Dressers go.
    void DressAway()
    {
        // An empty dresser is taken as already released, so the caches are left alone.
        if (_dress.Count == 0) return;
        _dress.Clear();
        for (int i = 0; i < _manDress.Length; i++) _manDress[i] = null;
        for (int i = 0; i < _skinDress.Length; i++) _skinDress[i] = null;
    }
    /// <summary>
    /// With a hero player the raiders are the crew; otherwise they are police.
    /// </summary>
    bool RaidPolice => !Hero;
    // World-space point `s` along the route at lateral `lat` on a lane line.
    Vector3 Lane(float s, float lat)
    {
        // _a is the route origin, _fwd its unit direction and Right its lateral axis; the height
        // comes from Street, not from _a.
        Vector3 p = _a + _fwd * s + Right * lat;
        p.y = Street(p);
        return p;
    }
    // The same, in SU units, for the route tracker.
    float LaneSU(float lat) { return _laneSU + lat * U * _rightSign; }
    /// <summary>
    /// AlongOf and LatOf project a point back onto the route axes, inverting Lane except for
    /// height.
    /// </summary>
    float AlongOf(Vector3 p) { return Vector3.Dot(p - _a, _fwd); }
    float LatOf(Vector3 p) { return Vector3.Dot(p - _a, Right); }
    /// <summary>
    /// 0 degrees gives +Z and 90 gives +X, so yaw is measured clockwise from +Z when viewed from
    /// above.
    /// </summary>
    static Vector3 YawFwd(float deg)
    {
        float r = deg * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(r), 0, Mathf.Cos(r));
    }
    // The lateral offsets his street's lanes actually lie at, on the mark's own Right axis.
    void MeasureLanes()
    {
        Vector3 rv = Right;
        // _rightSign records whether Right points along the positive cross axis: x when the route
        // runs along Z, z otherwise.
        _rightSign = _alongZ ? (rv.x >= 0 ? 1 : -1) : (rv.z >= 0 ? 1 : -1);
        int n = SwingRoads.LaneCount(_alongZ);
        // With two or more lanes, the inner lane is lane n-2 in the travel direction; with one
        // lane, lane 0 of the opposite direction is used instead.
        float inner = n >= 2 ? SwingRoads.LaneAt(_alongZ, _centreSU, _dirAlong, n - 2)
            : SwingRoads.LaneAt(_alongZ, _centreSU, -_dirAlong, 0);
        // Stored in metres on the Right axis, relative to the route's own lane _laneSU.
        _innerLat = (inner - _laneSU) / U * _rightSign;
        // An offset under 3.5 m would overlap the route's own lane, so a fixed -5.6 m is used
        // instead.
        if (Mathf.Abs(_innerLat) < 3.5f) _innerLat = -5.6f;
        _centreLat = (_centreSU - _laneSU) / U * _rightSign;
    }
    Transform RootOf(Raider r)
    {
        // A raider is either a truck with a van or a car, never both; null means its vehicle is
        // gone.
        if (r.truck) return r.van != null ? r.van.root : null;
        return r.car != null ? r.car.root : null;
    }
    float HalfLOf(Raider r)
    {
        // Trucks use fixed half-sizes; cars derive them from their kind's SU size. For example,
        // kind.l = 5·U gives a half-length of 2.5. A missing car falls back to 2.5 by 1.
        if (r.truck) return 3.0621302f;
        return r.car != null ? r.car.kind.l * 0.5f / U : 2.5f;
    }
    float HalfWOf(Raider r)
    {
        if (r.truck) return 1.0946746f;
        return r.car != null ? r.car.kind.w * 0.5f / U : 1f;
    }
    void StepWaves(Vector3 me, float dt)
    {
        StepWaveTriggers(me);
        StepRaiders(dt, _raiders, true);
    }
    // The ones that turned off the avenue.
    void StepRaidGone(float dt) { if (_goneRaiders.Count > 0) StepRaiders(dt, _goneRaiders, false); }
    /// <summary>
    /// Queues the raid kinds for the current wave. A new wave is only considered once _waveAt has
    /// passed and the previous wave's _owed entries have all been made or dropped.
    /// </summary>
    void StepWaveTriggers(Vector3 me)
    {
        if (_busRig == null || _t < _waveAt || _owed.Count > 0) return;
        // The lead's progress along the route.
        float lp = _len > 1 ? Mathf.Clamp01(_busRig.s / _len) : 0;
        if (Hero)
        {
            // Hero waves only advance during Escort.
            if (_phase != Phase.Escort) return;
            switch (_wave)
            {
                case 0:
                    if (lp >= 0.14f && _t >= 8f)
                    {
                        _owed.Add(Raid.Alongside);
                        _wave = 1;
                        _waveAt = _t + 14f;
                    }
                    break;
                case 1:
                    // Between RingAlong and 0.86 of the route, the ambush is staged with a
                    // roadblock van and a truck behind. Once past 0.86 without it, the ambush is
                    // skipped and wave 2 may fire at once.
                    if (lp >= RingAlong && lp < 0.86f)
                    {
                        StageAmbush();
                        _owed.Add(Raid.Box);
                        _owed.Add(Raid.Behind);
                        _wave = 2;
                        _waveAt = _t + 4f;
                    }
                    else if (lp >= 0.86f) { _wave = 2; _waveAt = _t; }
                    break;
                case 2:
                    // Wave 2 fires on progress against RoofFor, or 12 s after _resumeT once that
                    // has been set; wave 3 queues nothing further.
                    if (lp >= RoofFor || (_resumeT > 0f && _t >= _resumeT + 12f))
                    {
                        _owed.Add(Raid.Heli);
                        _owed.Add(Raid.Alongside);
                        _wave = 3;
                    }
                    break;
            }
            return;
        }
        switch (_wave)
        {
            case 0:
                // For a non-hero player, the first cruiser comes 6 s in, once the bus is a quarter
                // of the way along or the player is within 90 units of it.
                if (_phase == Phase.Bus && _t >= 6f && (lp >= 0.25f || Flat(me - PosOf(_busRig)) < 90f))
                {
                    _owed.Add(Raid.Alongside);
                    _wave = 1;
                    SwingJobs.Speak("job_bus_radio_swat", "POLICE RADIO",
                        "All units, the county bus is under attack on the avenue. SWAT is moving up.");
                }
                break;
            case 1:
                // After the convoy halts, 6 s past _haltT, a cruiser by the player and the SWAT
                // truck are queued. While the bus still rolls past 60 s and RoofFor, another
                // alongside cruiser comes every 40 s and the wave stays at 1.
                if (_phase != Phase.Bus && _t >= _haltT + 6f) { _owed.Add(Raid.NearHim); _owed.Add(Raid.Behind); _wave = 2; _waveAt = _t + 28f; }
                else if (_phase == Phase.Bus && _t >= 60f && lp >= RoofFor) { _owed.Add(Raid.Alongside); _wave = 1; _waveAt = _t + 40f; }
                break;
            case 2:
                if (_phase != Phase.Bus) { _owed.Add(Raid.Heli); _wave = 3; }
                break;
        }
    }
    void RaidEyes()
    {
        // Works only on the head of the queue, so raids are made in the order they were owed, one
        // at a time.
        if (_owed.Count == 0 || _busRig == null || SwingTraffic.Instance == null) return;
        Raid what = _owed[0];
        // _owedAt marks when the head entry was first tried; 0 means not yet.
        if (_owedAt <= 0f) _owedAt = _t;
        // After 25 s of failed placement the entry is dropped, so one raid that cannot be placed
        // does not hold back the queue.
        if (_t - _owedAt > 25f)
        {
            // Nowhere unseen came: this one is dropped.
            SwingJobs.Note($"{what}: nowhere out of his sight to come from: it doesn't come");
            _owed.RemoveAt(0);
            _owedAt = 0;
            // Behind is queued with Box as one ambush, so dropping the roadblock also drops its
            // truck.
            if (what == Raid.Box) _owed.Remove(Raid.Behind);
            return;
        }
        bool made;
        // An exception counts as made, so a throwing entry is dequeued instead of throwing on
        // every call.
        try { made = Make(what); } catch (System.Exception ex) { Debug.LogException(ex); made = true; }
        if (made) { _owed.RemoveAt(0); _owedAt = 0; }
    }
    bool Make(Raid what)
    {
        switch (what)
        {
            case Raid.Heli: return HeliIn();
            case Raid.Box: return BoxIn();
        }
        if (what == Raid.Behind)
        {
            // The Behind truck is police when the player is not the hero, and armed only when the
            // player is the hero.
            Raider raider = NewRaider(what, Hero ? "a crew van behind" : "the SWAT's truck", true, RaidPolice, Hero);
            raider.want = 3;
            raider.unit = Hero ? _uCrew : _uSwat;
            // The truck is placed 40 m behind the rear rig, or behind the bus when there is no
            // rear rig, on the route's lane line.
            float behind = (_rear != null ? _rear.s : _busRig.s) - 40f;
            return FromBehind(raider, behind, 0f);
        }
        if (what == Raid.NearHim)
        {
            Raider riot = NewRaider(what, "a cruiser by him", false, true, true);
            riot.want = 2;
            riot.unit = _uCops;
            riot.stopThere = true;
            // The start is taken from the nearer of the mark and the convoy's tail, minus 50 m, in
            // the inner lane; stopThere makes it pull up at its mark.
            return FromBehind(riot, Mathf.Min(MarkS(riot), (_rear != null ? _rear.s : _busRig.s)) - 50f, _innerLat);
        }
        Raider raid = NewRaider(what, Hero ? "a crew SUV alongside" : "a cruiser alongside", false, RaidPolice, true);
        // An infinite until means the pacing time has not started yet; StepPace starts it once the
        // car reaches its mark.
        raid.until = float.PositiveInfinity;
        return FromBehind(raid, Mathf.Min(MarkS(raid), (_rear != null ? _rear.s : _busRig.s)) - 45f, _innerLat);
    }
    Raider NewRaider(Raid what, string name, bool truck, bool police, bool gun)
    {
        return new Raider { raid = what, name = name, truck = truck, police = police, gun = gun };
    }
    // Pull up behind the mark, stepping further back until a clear spot out of his sight is found.
    bool FromBehind(Raider r, float sFrom, float lat)
    {
        for (int k = 0; k < 10; k++)
        {
            // Tries from sFrom back in 22 m steps, up to 10 spots. For example, sFrom = 100 tries
            // 100, 78, …, -98, and the search stops before any spot below -320.
            float s = sFrom - k * 22f;
            if (s < -320f) break;
            Vector3 sp = Lane(s, lat);
            if (!SwingRoads.RoadAllowed(sp.x * U, sp.z * U, 6f)) continue;
            if (Busy(sp, 9f)) continue;
            if (SwingJobUnseen.Seen(VehicleBox(sp), null)) continue;
            if (!Build(r)) return true;
            r.s = s;
            r.lat = r.latTo = lat;
            r.onPath = false;                     // the tracked route, not a launch line
            // The raider starts 4 m/s faster than the bus, and at least 8 m/s, so it closes the
            // gap from behind.
            r.speed = Mathf.Max(8f, (_busRig != null ? _busRig.speed : 0f) + 4f);
            r.ride = Ride.Pace;                  // gets up to speed before coming over
            Put(r, 0f);
            r.last = sp;
            Crew(r, sp);
            _raiders.Add(r);
            SwingJobs.Note($"{r.name}: made {MarkS(r) - s:0} m behind its mark down the avenue, out of his sight");
            return true;
        }
        return false;
    }
    // Jumps out of a side street ahead of the lead and stops across his lane.
    bool BoxIn()
    {
        if (_lead == null) return true;
        float tail = _lead.s;
        float cell = _alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
        float ap = AlongSU(_a);
        for (int k = 0; k < 6; k++)
        {
            // first is the cell coordinate of the route point LeftWarnBy ahead of the lead.
            float first = AlongSU(OnRoute(tail + LeftWarnBy)) / cell;
            // Picks the k-th half-cell position ahead in the travel direction (ceil going forward,
            // floor going backward), then takes it relative to the route origin in SU.
            float ms = ((_dirAlong > 0f ? Mathf.CeilToInt(first - 0.5f) + (_dirAlong > 0f ? k : -k) : Mathf.FloorToInt(first - 0.5f) - k) + 0.5f) * cell - ap;
            // Converts to metres along the route, flipping the sign when the route runs against
            // the axis.
            ms = ms * _dirAlong / U;
            // Spots within 40 m of the route's end end the search, and spots closer than CatchFor
            // ahead of the lead are skipped.
            if (ms > _len - 40f) break;
            if (ms < tail + CatchFor) continue;
            float cross = SwingRoads.LaneCentre(!_alongZ, 0) / U;
            foreach (float hand in new[] { 1f, -1f })
            {
                foreach (float off in new[] { 45f, 60f, LeftWarnBy, 100f })
                {
                    // The van waits beyond the road's half-width on either side, at one of four
                    // extra offsets out along the side street.
                    float wantLat = _centreLat + hand * SwingRoads.HalfWidth(_alongZ) / U;
                    Vector3 spot = Lane(ms + cross * hand, wantLat + hand * off);
                    if (!SwingRoads.RoadAllowed(spot.x * U, spot.z * U, 6f)) continue;
                    if (Busy(spot, 9f)) continue;
                    if (SwingJobUnseen.Seen(VehicleBox(spot), null)) continue;
                    var cop = NewRaider(Raid.Box, "the crew van across the road", true, false, false);
                    cop.want = 3;
                    cop.unit = _uCrew;
                    // Build failing ends the attempt with true, so RaidEyes drops the Box raid.
                    if (!Build(cop)) return true;
                    cop.onPath = true;
                    cop.at = spot;
                    cop.yaw = YawOf(-Right * hand);
                    cop.speed = 9f;
                    Vector3 onward = Lane(ms + Cruise, hand > 0f ? RoofFor : -0.6f);
                    // The first waypoint crosses into the route to ManHitGap short of the far
                    // side; the second leads on. Because then is Out, the van halts for good once
                    // its path is done.
                    cop.path.Add(Lane(ms + cross * hand, wantLat - hand * ManHitGap));
                    cop.path.Add(onward);
                    cop.then = Ride.Out;
                    cop.ride = Ride.In;
                    Put(cop, 0f);
                    cop.last = spot;
                    Crew(cop, spot);
                    _raiders.Add(cop);
                    // _boxS records the along-route position of the roadblock's onward point.
                    _boxS = ms + Cruise;
                    SwingJobs.Note($"the crew's van out of the side street {ms - tail:0} m ahead of the lead, to stop across the lane");
                    return true;
                }
            }
        }
        return false;
    }
    // Whether a rig, a raider or a van is already near the spot.
    bool Busy(Vector3 p, float r)
    {
        // Rigs get a 4-unit wider radius than raiders; traffic is checked in SU with a fixed
        // radius.
        foreach (var other in Rigs())
            if (Flat(PosOf(other) - p) < r + 4f) return true;
        foreach (var c in _raiders)
        {
            var t = RootOf(c);
            if (t != null && Flat(t.position - p) < r) return true;
        }
        var su = p * U;
        return SwingTraffic.VanCarAt(su.x, su.z, 16.224f, null) != null;
    }
    // The room a raid vehicle takes at a spot, for the sight test.
    static Bounds VehicleBox(Vector3 p)
    {
        // A 6.4 × 2.8 × 6.4 box lifted 1.3 units, covering a vehicle in any heading.
        return new Bounds(p + Vector3.up * 1.3f, new Vector3(6.4f, 2.8f, 6.4f));
    }
    void Crew(Raider r, Vector3 at)
    {
        // Raiders with no wanted crew or no unit get nobody aboard and are not seated here.
        if (r.want <= 0 || r.unit < 0) return;
        for (int k = 0; k < r.want; k++)
        {
            // Men are taken one by one from the unit's roster and flagged as van passengers who
            // stay aboard.
            var op = _hands.NextAt(r.unit, at, false, false);
            if (op == null) break;          // his roster has no more in stock
            op.vanPassenger = true;
            op.dismount = false;
            op.armyGo = null;
            op.returning = false;
            op.armyAlly = false;
            r.aboard.Add(op);
            if (Hero) _crewMen.Add(op);
        }
        SeatRaider(r);
        // A short roster leaves the raider under-crewed; the raid still goes ahead and the
        // shortfall is only noted.
        if (r.aboard.Count < r.want)
            SwingJobs.Note($"{r.name}: {r.aboard.Count} of its {r.want} aboard (no more of the street's men to spare)");
    }
    bool Build(Raider r)
    {
        // All raid vehicles share one holder under this object, created on first use.
        if (_raidHold == null)
        {
            _raidHold = new GameObject("~The bus's raiders~nomerge").transform;
            _raidHold.SetParent(transform, false);
        }
        if (r.truck)
        {
            SwingVan crewVan;
            try
            {
                // Police trucks get a list number offset by the raider count; crew vans get 0.
                // Creation errors count as a failed build.
                crewVan = SwingVan.Create(_raidHold, r.police ? SwingVan.Kind.Police : SwingVan.Kind.Villain,
                    r.police ? 1160 + _raiders.Count : 0, new List<SwingOpponent>(0), null, SwingVan.Model.Swat);
            }
            catch (System.Exception ex) { Debug.LogException(ex); return false; }
            if (crewVan == null || crewVan.root == null) return false;
            crewVan.root.name = (r.police ? "The bus's SWAT truck" : "The bus's crew van") + "~nomerge";
            // The van is set up as driven by its own wheelman at full health rather than by the
            // player or traffic. The added collider gives it a fixed box body.
            crewVan.state = "dead";
            crewVan.initialized = true;
            crewVan.taken = false;
            crewVan.driven = false;
            crewVan.wheelMan = true;
            crewVan.noDriver = false;
            crewVan.loose = false;
            crewVan.wrecked = false;
            crewVan.hp = crewVan.maxHp;
            var rb = crewVan.root.gameObject.AddComponent<BoxCollider>();
            rb.center = new Vector3(0f, 1.5236686f, -0.3402367f); rb.size = new Vector3(2.1893492f, 3.0473373f, 6.1242604f);
            crewVan.SetVisible(true);
            if (!crewVan.bodywork) crewVan.Bodywork(null);
            crewVan.SetDoors(0f, 0f);
            SwingVanController.RegisterOwned(crewVan, false, false);
            SwingReplay.Keep(crewVan.root);
            if (crewVan.DoorL != null) SwingReplay.Keep(crewVan.DoorL);
            if (crewVan.DoorR != null) SwingReplay.Keep(crewVan.DoorR);
            // Both light bars are named, so finding them on load-out is easy.
            foreach (var rr in crewVan.root.GetComponentsInChildren<Renderer>(true))
            {
                if (rr.name == "BarRed" && r.barRed == null) r.barRed = rr.transform;
                else if (rr.name == "BarBlue" && r.barBlue == null) r.barBlue = rr.transform;
            }
            r.van = crewVan;
            // wear0 is the damage baseline that RaiderOff measures new damage against.
            r.wear0 = crewVan.Shell != null ? SwingCarDamage.Wear(crewVan.Shell) : 0f;
            r.engine = Engine(crewVan.root, r.name + "'s engine", 0.7f);
            return true;
        }
        else
        {
            var traffic = SwingTraffic.Instance;
            if (traffic == null) return false;
            if (r.police)
            {
                Transform br, bb;
                // Cruisers are numbered from 5 plus the raider count and return their light bars.
                r.car = SwingCopCars.NewListedCruiser(5 + _raiders.Count, out br, out bb, SwingCopCars.Model.Marked);
                r.barRed = br; r.barBlue = bb;
            }
            else
            {
                // Crew cars are near-black SUV shells with their damage record forgotten, seated,
                // and built as full cars.
                r.car = traffic.SpawnShell("suv", new Color(0.03f, 0.032f, 0.036f));
                if (r.car != null && r.car.root != null)
                {
                    SwingCarDamage.Forget(r.car);
                    SwingTrafficOccupants.NetSeat(r.car, 0, 0, 0, 0);
                    SwingFidelityCar.Build(r.car);
                }
            }
            if (r.car == null || r.car.root == null) return false;
            r.car.bway = true;
            r.car.parked = false;
            r.car.root.gameObject.SetActive(true);
            r.wear0 = SwingCarDamage.Wear(r.car);
            r.engine = Engine(r.car.root, r.name + "'s engine", RoofFor);
            // Registers a jump block the size of the car's kind, centred at half its height.
            SwingCarJumps.AddBlock(r.block, r.car.root, Vector3.up * (r.car.kind.top * 0.5f / U),
                new Vector3(r.car.kind.w * 0.5f / U, r.car.kind.top * 0.5f / U, r.car.kind.l * 0.5f / U));
            SeatRaider(r);
            return true;
        }
    }

    // A raider car's driver and the man beside him, dressed as the crew - or as police for a police car.
    void SeatRaider(Raider r)
    {
        // Trucks, the player's car and replays are left as they are.
        var van = r.car; if (r.truck || van == null || van.root == null || HisCar(van) || SwingReplay.Replaying) return;
        // outN counts the men already out: the driver is shown while none are out and the
        // passenger while fewer than two are. For example, outN = 1 hides the driver and keeps the
        // passenger.
        bool driver = r.outN < 1, passenger = r.outN < 2;
        if (r.police) { SwingCopCars.Seats(van, driver, passenger); return; }
        SwingBystanders.Outfit outfit = CrewDress;
        Transform seat = SwingFidelityCar.SeatedDriverTransform(van);
        if (seat != null && driver && !seat.gameObject.activeSelf)
        {
            SwingTrafficOccupants.DressAvatar(seat, outfit);
            SwingFidelityCar.SetSeatedDriverVisible(van, true);
        }
        else if (seat != null && !driver && seat.gameObject.activeSelf)
            SwingFidelityCar.SetSeatedDriverVisible(van, false);
        if (passenger) SwingFidelityCar.EnsurePassenger(van);
        Transform pass = SwingFidelityCar.SeatedPassengerTransform(van);
        if (pass != null && passenger && !pass.gameObject.activeSelf)
        {
            SwingTrafficOccupants.DressAvatar(pass, outfit);
            SwingFidelityCar.SetSeatedPassengerVisible(van, true);
        }
        else if (pass != null && !passenger && pass.gameObject.activeSelf)
            SwingFidelityCar.SetSeatedPassengerVisible(van, false);
    }

    /// <summary>
    /// Iterates backwards so removals do not skip entries. live is false for the gone list, which
    /// does not unload, shoot or retire again.
    /// </summary>
    void StepRaiders(float dt, List<Raider> list, bool live)
    {
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var r = list[i];
            Transform root = RootOf(r);
            if (root == null)
            {
                // Everyone still aboard is out of his hold.
                for (int k = r.outN; k < r.aboard.Count; k++) _crewMen.Remove(r.aboard[k]);
                list.RemoveAt(i);
                continue;
            }
            if (live && r.retire)
            {
                r.retire = false;
                list.RemoveAt(i);
                _goneRaiders.Add(r);
                continue;
            }
            RaiderOff(r);
            if (dt > 0f)
            {
                Vector3 now = root.position;
                // moved is the raider's measured flat speed from its actual root motion,
                // independent of r.speed.
                r.moved = Flat(now - r.last) / dt;
                r.last = now;
            }
            switch (r.ride)
            {
                case Ride.In:
                    Follow(r, dt, PaceFor);
                    // A path counts as finished once every waypoint is passed and the raider is
                    // almost stopped.
                    if (r.pathI >= r.path.Count && r.speed < 0.3f)
                    {
                        if (r.leaving)          // back down the crossing to where it came from
                        {
                            r.speed = 0f;
                            r.retire = live;
                        }
                        else if (r.then == Ride.Out)  // the roadblock: across the lane, and stop
                        {
                            r.ride = Ride.Out;
                            r.speed = 0f;
                        }
                        else
                        {
                            // A side-street arrival hands over to the route tracker at its current
                            // position.
                            r.s = AlongOf(r.at);
                            r.lat = r.latTo = LatOf(r.at);
                            r.onPath = false;
                            r.ride = r.then;
                        }
                    }
                    break;
                case Ride.Pace:
                    StepPace(r, dt, live);
                    // Pacing raiders that still carry men pull over 20 s after the convoy halts.
                    if (r.ride == Ride.Pace && r.aboard.Count > r.outN && _phase != Phase.Escort && _phase != Phase.Bus
                        && _t - _haltT > 20f) r.ride = Ride.Stop;
                    break;
                case Ride.Stop:
                    r.speed = Mathf.MoveTowards(r.speed, 0f, RaidBrake * dt);
                    Advance(r, dt);
                    // PrepareGap also serves as the speed under which a braking raider counts as
                    // stopped.
                    if (r.speed < PrepareGap) r.ride = Ride.Out;
                    break;
                case Ride.Out:
                    r.speed = 0f;
                    if (live) StepUnload(r, dt);
                    break;
                case Ride.Away:   // turned off the avenue
                    StepAway(r, dt);
                    break;
                case Ride.Off:
                    // A disabled raider still unloads its remaining men once nearly stationary,
                    // measured by moved against RingAlong. continue skips placement, seating and
                    // gunfire.
                    if (live && r.aboard.Count > r.outN && r.moved < RingAlong) StepUnload(r, dt);
                    EngineOf(r, 0f);
                    continue;
            }
            if (r.ride != Ride.Off) { Put(r, dt); EngineOf(r, r.speed); }
            if (!r.truck) SeatRaider(r);
            if (live) WindowGun(r, dt);
        }
    }
    // Stops a shot-up van cleanly, or gives up on one which is gone, knocked loose, wrecked or taken.
    void RaiderOff(Raider r)
    {
        // Off is final here; nothing takes a raider out of it.
        if (r.ride == Ride.Off) return;
        string outWhy = null;
        if (r.truck)
        {
            var tv = r.van;
            // Any of these reasons takes the raider out of the raid, and the last one means the
            // player has taken the vehicle.
            if (tv == null || tv.root == null || !tv.initialized) outWhy = "gone";
            else if (tv.loose) outWhy = "knocked loose";
            else if (tv.wrecked) outWhy = "wrecked";
            else if (tv.noDriver) outWhy = "its driver shot dead";
            else if (tv.driven || tv.taken) outWhy = "his";
        }
        else
        {
            if (r.car == null || r.car.root == null || !r.car.root.gameObject.activeInHierarchy) outWhy = "gone";
            else if (r.car.loose) outWhy = "knocked loose";
            else if (HisCar(r.car)) outWhy = "his";
        }
        if (outWhy != null)
        {
            r.ride = Ride.Off;
            r.speed = 0f;
            r.gun = false;
            if (!r.truck) SwingCarJumps.Clear(r.block);
            SwingJobs.Note(r.name + ": " + outWhy);
            return;
        }
        // Shot enough to be done: it pulls up and lets them out there.
        if (r.shotUp || r.ride == Ride.Out || r.ride == Ride.Stop) return;
        var c = r.truck ? r.van.Shell : r.car;
        // Stops once damage since spawn reaches RaidWearToStop or the shell is dead. For example,
        // with wear0 = 0.2 it stops at 0.2 + RaidWearToStop.
        if (c != null && (SwingCarDamage.Wear(c) - r.wear0 >= RaidWearToStop || SwingCarDamage.Dead_(c)))
        {
            r.shotUp = true;
            r.gun = false;
            r.ride = Ride.Stop;
            SwingJobs.Note(r.name + ": shot up, it pulls up");
        }
    }
    // Where along the route the raider should hold.
    float MarkS(Raider r)
    {
        // A Behind raider holds 7 m behind the rear rig's back end, or the bus's if there is no
        // rear rig. For example, rear.s = 200 and halfL = 6 give 200 - 6 - 7 - 3.06 = 183.94 for a
        // truck.
        if (r.raid == Raid.Behind)
            return (_rear != null && !_rear.off ? _rear.s - _rear.halfL : _busRig.s - _busRig.halfL)
                - 7f - HalfLOf(r);
        if (!Hero && _motor != null)
        {
            Vector3 him = _motor.transform.position;
            // For a non-hero player within 30 m of the route, the raider marks the player, clamped
            // to the span from -40 to _len + 20.
            if (Mathf.Abs(LatOf(him)) < 30f)
                return Mathf.Clamp(AlongOf(him), -40f, _len + 20f);
        }
        return _busRig != null ? _busRig.s : 0f;
    }
    // How fast the mark is moving along the route.
    float MarkSpeed(Raider r)
    {
        if (r.raid == Raid.Behind)
        {
            if (_rear == null || _rear.off) return _busRig.speed;
            return _rear.speed;
        }
        if (!Hero && _motor != null)
        {
            var rb = _motor.GetComponent<Rigidbody>();
            if (rb != null && Mathf.Abs(LatOf(_motor.transform.position)) < 30f)
                return Mathf.Max(0f, Vector3.Dot(rb.linearVelocity, _fwd));
        }
        return _busRig != null ? _busRig.speed : 0f;
    }
    void StepPace(Raider r, float dt, bool live)
    {
        float exact = MarkS(r) + r.hold;
        // Matches the mark's speed plus 0.7 of the position error, capped between -6 and 9. For
        // example, mark speed 12 with 10 m to go gives 12 + 7 = 19, then the result is clamped to
        // 0 … RaidTop.
        float pace = Mathf.Clamp(MarkSpeed(r) + Mathf.Clamp((exact - r.s) * 0.7f, -6f, 9f), 0f, RaidTop);
        bool convoyHalted = _phase != Phase.Escort && _phase != Phase.Bus;
        if (r.raid == Raid.Behind)
        {
            if (convoyHalted && Mathf.Abs(exact - r.s) < 6f)
            { r.ride = Ride.Stop; return; }
        }
        else if (r.stopThere && Mathf.Abs(exact - r.s) < 5f) { r.ride = Ride.Stop; return; }
        // The gap ahead is scanned on its own tick and held between.
        if (_t >= r.scanAt) { r.scanAt = _t + ScanEvery; r.gap = RaidGap(r); }
        // Limits speed to sqrt(PaceFor·(gap − ManHitGap)), falling to 0 as the gap closes to
        // ManHitGap.
        if (!float.IsPositiveInfinity(r.gap)) pace = Mathf.Min(pace, Mathf.Sqrt(PaceFor * Mathf.Max(0f, r.gap - ManHitGap)));
        r.speed = Mathf.MoveTowards(r.speed, pace, (pace > r.speed ? RaidAccel : RaidBrake) * dt);
        Advance(r, dt);
        // An alongside raider within 6 m of its mark starts its pacing time and calls out once.
        if (r.raid == Raid.Alongside && float.IsPositiveInfinity(r.until) && Mathf.Abs(exact - r.s) < 6f)
        {
            r.until = _t + PaceFor;
            if (live && !r.spoke)     // said once
            {
                r.spoke = true;
                if (Hero && _wave <= 1) SwingJobs.Speak("job_bus_radio_left", "POLICE RADIO", "Unit two, we've got company on the left.");
                else if (Hero) SwingStoryChatter.Wave(false, RootOf(r).position);
                else SwingStoryChatter.Say(true, "there", RootOf(r).position, LatRate);
            }
        }
        // When pacing time ends the raider switches to its then state, and keeps its gun only if
        // it is heading Away.
        if (_t >= r.until) { r.ride = r.then; r.gun = r.then == Ride.Away && r.gun; }
    }
    void Advance(Raider r, float dt)
    {
        // On a launch line: straight along its own yaw.
        if (r.onPath)
        {
            // Launch-line raiders move in world space along their yaw; route raiders move in s and
            // lat instead.
            r.at += YawFwd(r.yaw) * r.speed * dt;
            return;
        }
        float lat0 = r.lat;
        // Lateral moves are rate-limited by LatRate; latV keeps the resulting sideways speed and
        // is 0 when dt is 0.
        r.lat = Mathf.MoveTowards(r.lat, r.latTo, LatRate * dt);
        r.latV = dt > 0f ? (r.lat - lat0) / dt : 0f;
        r.s += r.speed * dt;
    }
}
}
