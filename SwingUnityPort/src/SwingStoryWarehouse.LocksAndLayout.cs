/*
 * Resets and rebuilds the warehouse's glass-and-substation set. PowerOn clears the power and
 * strain state, re-arms the locks with sounds and relights the room. StrikeGlass releases every
 * glass reference and resets each counter to its starting sentinel. The static Frame reads the
 * district's location and facing into the shared _root and _face fields, and caches the result
 * against the district's Built count. Every W/L conversion, mark and region test, and BuildSet
 * itself, depends on those two fields, so Frame must have returned true before any of them is
 * used. BuildSet places _set at that frame, so set-local coordinates equal office-local ones.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The substation's locks (PowerOn) and the glass's goodbyes (TakeFlake,
    /// FirstOf, StrikeGlass).</summary>
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        // ───────────────────────────── the substation's locks ─────────────────────────────

        /// <summary>Backup power: the locks come live again with a relay clunk each, the
        /// room's lights come back on and the glass's strain is cleared.</summary>
        private void PowerOn()
        {
            // All five power and overload fields go back to their resting values together, so none
            // of the power-off state carries into the restored phase.
            _powerOff = false;
            _warned = false;
            _offT = 0f;
            _overload = 0f;
            _magBurnt = false;

            // The lift comes up again, the five locks shut, the room re-lights.
            SwingSfx.LoopAt("lift_hum", 0f, null, 14f, 1f, 3f);
            LocksLive(true);
            PanelLit(6, true);
            // _lockAt holds set-local points (hence _set.TransformPoint), and only every fourth
            // one gets a clunk: with 20 points, clunks play at indices 0, 4, 8, 12 and 16, five in
            // all.
            for (int i = 0; i < _lockAt.Count; i += 4)
                SwingSfx.Scene("relay_clunk", _set.TransformPoint(_lockAt[i]), 1f, 10f, 22000f);
            // The glass-local point (_gHalf, 2, _gLen * 0.5) is turned into a world position by
            // the glass's own transform, so the sound follows wherever the glass sits.
            SwingSfx.SceneInRoom("power_restore",
                _glass.TransformPoint(new Vector3(_gHalf, 2f, _gLen * 0.5f)), 1f, 12f);
            RoomPower(true);

            // The ice heals.
            for (var c = 0; c < _strain.Length; c++) _strain[c] = 0f;
            // With every strain entry now zero, the maximum is zero as well, and _strainArg = -1
            // means no cell is the most strained.
            _strainMax = 0f;
            _strainArg = -1;
            // Each crack-web quad is handed to the replay as a ghost before it is destroyed; null
            // entries are skipped. The two lists are cleared afterwards so they keep no references
            // to destroyed objects.
            foreach (var q in _webQuads)
                if (q != null)
                {
                    SwingReplay.Ghost(q.gameObject);
                    Destroy(q.gameObject);
                }
            _webQuads.Clear();
            _webs.Clear();
            // The glass is flagged dirty because its strain and webs changed here.
            _glassDirty = true;
            Log("the backup power: the locks shut, the shield reinforced (the cracks sealed, its stars left)");
        }

        /// <summary>Switches the room's lights. On: the emergency lamps go off. Off: the
        /// alarms start.</summary>
        private void RoomPower(bool on)
        {
            // Null lights in _roomLights are skipped. Power on also turns the emergency lamps off,
            // and power off calls Alarms instead.
            foreach (var lg in _roomLights)
                if (lg != null) lg.enabled = on;
            if (on) EmergencyLamps(false);
            else Alarms(); // a dead room is a loud room
        }

        /// <summary>Tasing air burns white; the room jolts.</summary>
        private void Shock(Vector3 at, float side)
        {
            // This throttles shocks to one per half second of Time.time. A call at 10.2 s after
            // one at 10.0 s returns before anything happens, and _shockAt is only updated when a
            // shock goes through.
            if (Time.time - _shockAt < 0.5f) return;
            _shockAt = Time.time;
            SwingFire.Sparks(at, 18, 3.5f);
            SwingSfx.Scene("arc_crack", at, 1f, 9f, 22000f);
            SwingSfx.Scene("arc_crack", at + Vector3.up * 0.4f, StairHalfW, 9f, 22000f);
            // The body's velocity is replaced, not added to. It becomes LiftH along the glass's
            // local x, signed by side so he is pushed back out on his own side, plus 3 upward.
            if (_body != null)
                _body.linearVelocity = _glass.TransformDirection(new Vector3(side * LiftH, 0f, 0f))
                                       + Vector3.up * 3f;
            if (_combat != null) _combat.RaiseShake(0.25f);
            // The discharge light is created once, on the first shock, under _set, and is reused
            // after that. Each shock moves it and sets its intensity back to 5.
            if (_zapLight == null)
            {
                var go = new GameObject("The discharge");
                go.transform.SetParent(_set, false);
                _zapLight = go.AddComponent<Light>();
                _zapLight.type = LightType.Point;
                _zapLight.color = new Color(0.62f, 0.82f, 1f);
                _zapLight.range = 14f;
                _zapLight.shadows = LightShadows.None;
            }
            // The light sits half a unit out from the hit point, along the glass's x axis on the
            // struck side.
            _zapLight.transform.position = at + _glass.TransformDirection(new Vector3(side * 0.5f, 0f, 0f));
            _zapLight.intensity = 5f;
            Log("the locks shock him back off it");
        }

        /// <summary>The melted flake's ghost on the glass's face: TakeFlake already grew that
        /// bit of the hole.</summary>
        private void Flake(Vector3 world, float side)
        {
            // The hit point is converted into glass-local space, so y and z can be clamped to the
            // face and x can be set from side alone.
            var l = _glass.InverseTransformPoint(world);
            var fk = new GameObject("A flake of it", typeof(MeshFilter)).transform;
            fk.SetParent(_glass, false);
            // x = side * 0.504 puts the flake just outside the chosen face. The clamps keep y in
            // 0.1 to 6.65 and z in 0.1 to 9.3, so a hit at y 8 is drawn at 6.65.
            fk.localPosition = new Vector3(side * 0.504f,
                                           Mathf.Clamp(l.y, 0.1f, 6.65f),
                                           Mathf.Clamp(l.z, 0.1f, 9.3f));
            fk.localScale = new Vector3(0.006f, 0.13f, 0.13f);
            fk.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            // A temporary thin cube marks the flake's spot. Break is given its 0.13 m bounds and
            // the outward direction of the struck face, and the object is destroyed right after
            // the call, so it exists only for this one break.
            SwingGlassShards.Break(
                new Bounds(fk.position, Vector3.one * 0.13f), fk.position,
                _glass.TransformDirection(new Vector3(side, 0f, 0f)), GStep, false, null,
                SwingGlassShards.Style.Blow, null, default, null, fk);
            Destroy(fk.gameObject);
        }

        /// <summary>The first time a way in is tried, on the story's log.</summary>
        private void FirstOf(Way way)
        {
            // Each Way value owns one bit of an int mask: value 3 maps to bit 8. Only the first
            // call for a way gets past the test and logs. Shift counts wrap at 32 in C#, so Way
            // values must stay below 32.
            var bit = 1 << (int)way;
            if ((_waysTried & bit) != 0) return;
            _waysTried |= bit;
            // The phase is added to the log line only when the phase is not Melt.
            Log("the glass: first " + way + (_phase == Phase.Melt ? ""
                : " (" + _phase + ")"));
        }

        // ───────────────────────────── his falling ─────────────────────────────

        /// <summary>Lets go of the glass and everything that hangs on it, once the set is
        /// done with.</summary>
        private void StrikeGlass()
        {
            // The glass mesh object is destroyed before its reference is dropped. Every other
            // reference below is only nulled or cleared.
            if (_glassMesh != null) Destroy(_glassMesh);
            _glassMesh = null;
            _glass = null;
            _cellsRoot = null;
            _cells = null;
            _cellGone = null;
            _cellKids = null;
            _heat = null;
            _sag = null;
            _gone = null;
            _strain = null;
            _gRest = null;
            _gNow = null;
            _gCol = null;
            _gIdx = null;
            _gUv = null;
            _cellMarks.Clear();
            _stars.Clear();
            _burning.Clear();
            _webs.Clear();
            _trees.Clear();
            _glassMat = null;
            _starMat = null;
            _puddleMat = null;
            _spiderMat = null;
            _drips = null;
            _chips = null;
            _puddle = null;
            _zapLight = null;
            _chargeLight = null;
            _heatMax = 0f;
            _anyHeat = false;
            _glassDirty = false;
            _heatIn = false;
            _heatOwed = 0f;
            _meltPour = 0f;
            _cellsGone = 0;
            _puddleHeat = 0f;
            _fire = null;
            _strainMax = 0f;
            _strainArg = -1;
            _hotArg = -1;
            // Zeroing the mask lets FirstOf log every way again as a first try.
            _waysTried = 0;
            // These go back to their sentinels: default Way values, -1 for z, stage and arg
            // indices, and -1 for the blast count. PowerOn uses the same -1 meaning for
            // _strainArg.
            _lastWay = _gaveWay = default(Way);
            _gaveZ = -1f;
            _arc = null;
            _combat = null;
            _gun = null;
            _body = null;
            _struckSeen = false;
            _strikeStage = -1;
            _strikeProg = 0f;
            _humK = 0f;
            _blastsSeen = -1;
            _ramPrev = Vector3.zero;
            _ramAt = 0f;
            SwingSfx.LoopAt("substation_hum", 0f, null, 14f, 1f, 3f);
            LetGoOfTime();
            _shattered = _defy = _powerOff = _warned = false;
            _offT = _overload = 0f;
            _rockT = -1f;
            _flakeN = 0;
            _panel = null;
            _panelCol = null;
            _panelScreen = null;
            _panelLamps.Clear();
            _lockGlows.Clear();
            _lockLights.Clear();
            _lockAt.Clear();
            _webQuads.Clear();
            // The consoles are struck together with the glass.
            StrikeConsoles(); // the terminals come away with the substation
            SwingSfx.LoopAt("lift_hum", 0f, null, 14f, 1f, 3f);
        }

        // ───────────────────────────── the frame, and cached spots ─────────────────────────────

        /// <summary>Re-derives the frame once per warehouse instance: root (floor corner),
        /// facing, and which door that instance has.</summary>
        private static bool Frame()
        {
            // A Built count of zero or less means the district does not exist yet, so there is no
            // frame. A matching count means _root and _face are already right. Because these
            // fields are static, one frame is shared by every instance until Built changes.
            if (SwingWarehouseDistrict.Built <= 0) return false;
            if (_framedFor == SwingWarehouseDistrict.Built) return true;
            var loc = SwingWarehouseDistrict.Location;
            // The floor height comes from the street surface under the district's location, and
            // the result is stored divided by U.
            var floorY = SwingCityBoxes.StreetSurfaceHeightAt(loc.x, loc.z);
            _root = new Vector3(loc.x, floorY, loc.z) / U;
            _face = SwingWarehouseDistrict.FacingRotation;
            SwingWarehouseDistrict.RazorBay(out var bayCentre, out _);
            // L already uses the _root and _face assigned just above, so those two lines must stay
            // before this one. A bay centre at negative local z means this building has a back
            // door at the bay's x; otherwise _doorX is 0.
            var loc2 = L(bayCentre);
            _backDoor = loc2.z < 0f;
            _doorX = _backDoor ? loc2.x : 0f;
            // _framedFor is written only after everything else is set, so an earlier return leaves
            // the cache stale and the next call tries again.
            _framedFor = SwingWarehouseDistrict.Built;
            // Atan2(x, z) of the rotated forward vector gives the facing as a compass-style yaw in
            // degrees.
            Log($"the building's frame: ({_root.x:0}, {_root.y:0.0}, {_root.z:0}) m, facing {Mathf.Atan2((_face * Vector3.forward).x, (_face * Vector3.forward).z) * Mathf.Rad2Deg:0} deg, " +
                (_backDoor ? $"the back door at x {_doorX:0.0} m" : "no back door (the loading bay is the way in)"));
            return true;
        }

        /// <summary>
        /// W maps office-local to world by rotating with _face and then offsetting by _root. L at
        /// 218 undoes this exactly, subtracting first and then rotating by the inverse.
        /// </summary>
        private static Vector3 W(float x, float y, float z) => _root + _face * new Vector3(x, y, z);
        private static Vector3 W(Vector3 local) => _root + _face * local;
        private static Vector3 L(Vector3 world) => Quaternion.Inverse(_face) * (world - _root);
        /// <summary>
        /// The yaw of a local direction in world degrees, with world +z as 0. With an identity
        /// _face, Vector3.right gives Atan2(1, 0) = 90.
        /// </summary>
        private static float YawOf(Vector3 localDir)
        {
            var w = _face * localDir;
            return Mathf.Atan2(w.x, w.z) * Mathf.Rad2Deg;
        }

        private static float Apron => 0.17751479f;
        /// <summary>
        /// Yf is the office floor height, LiftH above the Apron ground level. Most marks and region
        /// tests are measured from it.
        /// </summary>
        private static float Yf => Apron + LiftH;                   // the office's floor
        private static float WaterY => Apron + 0.45f;               // the shaft's water
        private static float TunnelTop => Apron + DoorH;

        /// <summary>The shark's mark, on HIS half's floor.</summary>
        private static Vector3 SharkMark => W(SX, Yf, 27.95f);
        /// <summary>
        /// SharkGlassMark, unlike SharkMark, uses literal coordinates rather than SX.
        /// </summary>
        private static Vector3 SharkGlassMark => W(-10.450001f, Yf, 27.650002f);
        private static float SharkYaw => YawOf(Vector3.right);

        /// <summary>The desk's mark.</summary>
        private static Vector3 DeskMark => W(-11.6f, Yf, 30f);
        private static float DeskYaw => YawOf(Vector3.forward);

        /// <summary>His trap's goal: at the trapdoor's south edge, facing toward it.</summary>
        private static Vector3 TrapEdge => W(-11.6f, Yf, 26.65f);
        private static float TrapYaw => YawOf(Vector3.back);

        /// <summary>His own mark.</summary>
        private static Vector3 HisMark => W(PX, Yf, 27.95f);
        private static float HisYaw => YawOf(Vector3.left);

        private static bool Inside(Vector3 me)
        {
            // This is a box test in office-local space: |x| < 27.4 and z between -33.3 and 33.3,
            // with no limit on height.
            var l = L(me);
            return Mathf.Abs(l.x) < 27.4f && l.z > -33.3f && l.z < 33.3f;
        }

        /// <summary>The player's half of the office (east of the glass)?</summary>
        private static bool InPlayersHalf(Vector3 me)
        {
            // x runs from -9.05 to StairHalfW. InHisHalf starts at x < -9.65, and the band from
            // -9.65 to -9.05 between them is the glass slab, the same span as its steel channels,
            // so a point inside the glass counts for neither half. Both tests accept y from 0.6
            // below the floor up to 7 above it.
            var l = L(me);
            return l.x > -9.05f && l.x < StairHalfW && l.z > IZ0 && l.z < IZ1
                   && l.y > Yf - 0.6f && l.y < Yf + 7f;
        }

        private static bool InHisHalf(Vector3 me)
        {
            var l = L(me);
            return l.x < -9.650001f && l.x > CourseX0 && l.z > IZ0 && l.z < IZ1
                   && l.y > Yf - 0.6f && l.y < Yf + 7f;
        }

        private static bool OnStair(Vector3 me)
        {
            var l = L(me);
            // The stair band is ±1.3 m of StairZ in z, from x -15.6 to -4.5, and above Apron +
            // StairHalfW.
            return l.x > -15.6f && l.x < -4.5f && Mathf.Abs(l.z - StairZ) < 1.3f && l.y > Apron + StairHalfW;
        }

        private static bool OnLanding(Vector3 me)
        {
            var l = L(me);
            // The landing is x -5 to -2 and z 20.6 to 23.3, at no more than 1 m below the office
            // floor.
            return l.x > -5f && l.x < -2f && l.z > 20.6f
                   && l.z < 23.3f && l.y > Yf - 1f;
        }

        private static bool InShaftWater(Vector3 p)
        {
            // This test alone guards on _framedFor, returning false while no frame has ever been
            // built. It then accepts points more than 0.4 m below the office floor inside the
            // shaft's x and z box.
            if (_framedFor < 0) return false;
            var l = L(p);
            return l.x > -33.3f && l.x < 7f && l.z > 14.9f && l.z < 35f && l.y < Yf - 0.4f;
        }

        private static bool InShaft(Vector3 p)
        {
            var l = L(p);
            // The shaft is a 4.3 m square centred on x -11.6, the middle of the trapdoor hole's
            // -12.6 to -10.6, and on TZ. It runs in height from 1 m below Apron to 0.2 m under the
            // office floor.
            return Mathf.Abs(l.x - -11.6f) < 2.1499999f && Mathf.Abs(l.z - TZ) < 2.1499999f
                   && l.y < Yf - 0.2f && l.y > Apron - 1f;
        }

        /// <summary>The building's way in, in office-local space (the back door or the
        /// loading bay, whichever this instance has).</summary>
        private static void DoorLocal(out Vector3 centre, out Vector3 outward, out Vector3 size)
        {
            // The back door sits at local z -34.02 and opens toward -z. The bay alternative opens
            // toward +z at the opposite end.
            if (_backDoor)
            {
                centre = new Vector3(_doorX, 3.4023666f, -34.023666f);
                outward = Vector3.back;
                size = new Vector3(12.426035f, 6.8047333f, 0.3f);
            }
            else
            {
                // The bay's open end.
                var uw = 23.609465f;
                // The bay opening's centre is half its height above local y 0, so its bottom edge
                // sits at y 0.
                var dh = 42.30769f;
                centre = new Vector3(0f, dh * 0.5f, 34.023666f);
                outward = Vector3.forward;
                size = new Vector3(uw, dh, 0.3f);
            }
        }

        // ───────────────────────────── the set ─────────────────────────────

        private void BuildSet()
        {
            // _set takes the frame's position and rotation, so each builder below can work in
            // office-local coordinates, and _lockAt points can be made world positions with
            // _set.TransformPoint.
            _set = new GameObject("Warehouse (the office, the doors, the shaft)").transform;
            _set.SetParent(transform, false);
            _set.SetPositionAndRotation(_root, _face);

            // The materials must exist before the builders use the _m fields.
            MakeMaterials();
            BuildOffice();
            BuildStair();
            BuildDoors();
            BuildShaft();
            BuildSub();
            BuildDesk();
            BuildGlass();
            BuildMonitors();
            BuildLights();
            BuildYardLight();

            // The trap door is placed by world position (W) and world direction (_face * back),
            // not under _set.
            SwingStoryTrap.Door(W(-3.5f, Yf, 23f), _face * Vector3.back, GlassGap, TrapDoorTold,
                                1.3999999f, DoorH);
            // These registrations come after the builders because the builders create these
            // transforms.
            SwingReplay.Keep(_doorPivot);     // the yard door leaf
            SwingReplay.Keep(_doorBar);       // the yellow door bar
            SwingReplay.Keep(_bayShutter);    // the bay's roller door
            SwingReplay.Keep(_officeDoor);    // the office door
            SwingReplay.Keep(_trapL);         // the west trapdoor leaf
            SwingReplay.Keep(_trapR);         // the east trapdoor leaf
            SwingReplay.Keep(_sub);           // his submarine
            SwingReplay.Keep(_shutter);       // the box's roller door
            SwingReplay.Keep(_glass);         // the glass box (cells + webs + water)
            Log($"the set:the office {28.3f:0.0} x {10.1f:0.0} m at {LiftH:0.0} m up, the glass {9.699999f:0.0} x {7f:0.0} x {0.5f:0.0} m, " +
                $"the shaft {Yf - WaterY:0.0} m down to the water, {_lights.Count} lights");
        }

        private void MakeMaterials()
        {
            // Mat's last two arguments are sometimes named constants such as FuelHeat, FireAfter
            // and RoundR, not literals; changing those constants also changes these materials.
            _mConcrete = Mat("Office concrete", new Color(0.36f, 0.36f, FireAfter), 0f, FuelHeat);
            _mSteel = Mat("Office steel", new Color(0.2f, 0.21f, 0.22f), 0.7f, 0.42f);
            _mDark = Mat("Office dark panel", new Color(0.08f, 0.085f, 0.09f), 0.2f, 0.3f);
            _mStone = Mat("His floor, black stone", new Color(GInset, GInset, 0.055f), 0f, 0.82f);
            _mWalnut = Mat("His desk, walnut", new Color(0.2f, 0.11f, 0.06f), 0f, RoundR);
            _mRug = Mat("His rug", new Color(0.22f, 0.04f, 0.04f), 0f, GInset);
            _mHazard = Mat("Door bar, yellow", new Color(DefyHeat, 0.65f, GInset), 0.2f, 0.3f);
            _mShutter = Mat("Roller door, galvanised", new Color(0.42f, 0.43f, 0.44f), 0.65f, FireAfter);
            _mShutter.mainTexture = Ribs();
            _mWater = Mat("The shaft's water", new Color(0.02f, 0.07f, FistKick), 0f, 0.93f);
            // In Unity's built-in lit shaders, _EmissionColor only shows once the _EMISSION
            // keyword is enabled.
            _mWater.EnableKeyword("_EMISSION");
            _mWater.SetColor("_EmissionColor", new Color(0.008f, 0.045f, 0.042f));
            _mSub = Mat("His submarine", new Color(0.07f, 0.085f, 0.085f), RoundR, 0.38f);
            _mBlack = Mat("The tunnel's dark", Color.black, 0f, 0f);
            _mVent = Mat("Vent grille", new Color(FuelHeat, 0.13f, FuelHeat), 0.6f, 0.3f);
        }

        private void BuildOffice()
        {
            var root = new GameObject("The office").transform;
            root.SetParent(_set, false);
            // The floor slabs span slab ± GStep with slab = Yf - GStep, so their tops land exactly
            // on Yf.
            var slab = Yf - GStep;

            // The floor, with the trapdoor's hole left open.
            BoxMM(root, "His floor (stone)", _mStone, OX0, -12.6f, slab - GStep, slab + GStep, 22.9f, OZ1, true);
            // These floor pieces surround a 2 × 2 m hole at x -12.6 to -10.6 and z 24.3 to 26.3.
            // The trapdoor's frame and leaves fill it, and the split beams below leave room for
            // the shaft.
            BoxMM(root, "His floor (stone)", _mStone, -12.6f, -10.6f, slab - GStep, slab + GStep, 22.9f, 24.3f, true);
            BoxMM(root, "His floor (stone)", _mStone, -12.6f, -10.6f, slab - GStep, slab + GStep, 26.3f, OZ1, true);
            BoxMM(root, "His floor (stone)", _mStone, -10.6f, GXm, slab - GStep, slab + GStep, 22.9f, OZ1, true);
            BoxMM(root, "Office floor concrete", _mConcrete, GXm, 1f, slab - GStep, slab + GStep, 22.9f, OZ1, true);

            // The trapdoor's frame, flush with the floor.
            var lidY = Yf + 0.004f;
            // The frame strips are 0.08 m wide around the hole's four sides, with their tops 0.004
            // m above the floor.
            BoxMM(root, "Trapdoor frame steel", _mSteel, -12.68f, -10.52f, lidY - 0.01f, lidY, 24.22f, 24.3f, false);
            BoxMM(root, "Trapdoor frame steel", _mSteel, -12.68f, -10.52f, lidY - 0.01f, lidY, 26.3f, 26.38f, false);
            BoxMM(root, "Trapdoor frame steel", _mSteel, -12.68f, -12.6f, lidY - 0.01f, lidY, 24.3f, 26.3f, false);
            BoxMM(root, "Trapdoor frame steel", _mSteel, -10.6f, -10.52f, lidY - 0.01f, lidY, 24.3f, 26.3f, false);

            // Two leaves, hinged at the frame's west and east edges.
            _trapL = Leaf(root, "Trapdoor leaf (west)", -12.6f, -1f, out _trapColL);
            // Each leaf hangs from its own hinge: the west one at -12.6 extends toward +x, and the
            // east one at -10.6 toward -x. They meet near x -11.6.
            _trapR = Leaf(root, "Trapdoor leaf (east)", -10.6f, 1f, out _trapColR);

            // The walls.
            var y0 = Yf;
            // Walls run 7 m up from the office floor, matching the y limits of the two half-tests.
            var y1 = Yf + 7f;
            // The north wall is split around the office door: two full-height pieces leave DoorX0
            // to DoorX1 open, and a lintel fills it above DoorH.
            BoxMM(root, "Office wall concrete", _mConcrete, OX0, DoorX0, y0, y1, 22.9f, IZ0, true);
            BoxMM(root, "Office wall concrete", _mConcrete, DoorX1, 1f, y0, y1, 22.9f, IZ0, true);
            BoxMM(root, "Office wall concrete", _mConcrete, DoorX0, DoorX1, y0 + DoorH, y1, 22.9f, IZ0, true);
            BoxMM(root, "Office wall concrete", _mConcrete, OX0, 1f, y0, y1, IZ1, OZ1, true);
            BoxMM(root, "Office wall concrete", _mConcrete, OX0, CourseX0, y0, y1, IZ0, IZ1, true);
            BoxMM(root, "Office wall concrete", _mConcrete, StairHalfW, 1f, y0, y1, IZ0, IZ1, true);

            // The ceiling is built between the walls and the wall panels.
            BuildCeiling(root);

            // His half's wall panels.
            BoxMM(root, "His wall panel", _mDark, CourseX0, GX0, y0, y1 - 0.02f, 32.76f, IZ1, false);
            // The dark panels line his half, from CourseX0 to GX0.
            BoxMM(root, "His wall panel", _mDark, CourseX0, GX0, y0, y1 - 0.02f, IZ0, 23.140001f, false);
            BoxMM(root, "His wall panel", _mDark, CourseX0, -27.059998f, y0, y1 - 0.02f, IZ0, IZ1, false);

            // The glass's channels along its bottom and top edges.
            BoxMM(root, "Glass channel steel", _mSteel, -9.660001f, -9.04f, y0, y0 + FuelHeat, IZ0, IZ1, false);
            // The channels span x -9.66 to -9.04, the glass's thickness, along its bottom and top
            // edges.
            BoxMM(root, "Glass channel steel", _mSteel, -9.660001f, -9.04f, y1 - FuelHeat, y1, IZ0, IZ1, false);

            // The aquarium lights along the glass's edges.
            var lightMat = Emit("Aquarium light strip", new Color(0.3f, DefyHeat, StairHalfW) * 1.15f);
            // One light strip runs along each face of the glass (x -9.645 and -9.055), at both the
            // bottom and the top.
            foreach (var ex in new[] { -9.645f, -9.055f })
            {
                BoxMM(root, "Aquarium light strip", lightMat, ex - 0.012f, ex + 0.012f,
                      y0 + FuelHeat, y0 + 0.135f, IZ0, IZ1, false);
                BoxMM(root, "Aquarium light strip", lightMat, ex - 0.012f, ex + 0.012f,
                      y1 - 0.135f, y1 - FuelHeat, IZ0, IZ1, false);
            }

            // The office door.
            _officeDoor = Box(root, "Office door steel", _mSteel,
                              new Vector3(-3.5f, Yf + OffR, 23.16f),
                              new Vector3(1.4599998f, DoorH, 0.07f), true);
            // The office door's collider is kept apart from the door's transform.
            _officeDoorCol = _officeDoor.GetComponent<BoxCollider>();

            // The galvanised shutter, down to the floor.
            BuildShutter(root);

            // Vents low in the walls.
            foreach (var (at, size) in VentsLocal())
                Box(root, "Vent grille", _mVent, at, size, false);

            // The beams under the floor, with an extra run where the glass room is.
            const int BeamN = 4;
            // bz = 23.5 + i * 8.9 / 3 gives beams at about 23.5, 26.47, 29.43 and 32.4.
            for (var i = 0; i < BeamN; i++)
            {
                var bz = 23.5f + i * 8.900001f / (BeamN - 1);
                // Only the first two beams fall in 22.8 to 27.8. They stop at x -13.95, and a
                // second run starts at -9.25, leaving the shaft's span open beneath the trapdoor.
                var inGlass = bz > 22.8f && bz < 27.8f;
                BoxMM(root, "Office beam steel", _mSteel, OX0,
                      inGlass ? -13.950001f : 1f, Yf - 0.3f - 0.45f, Yf - 0.3f,
                      bz - FuelHeat, bz + FuelHeat, false);
                if (inGlass)
                    BoxMM(root, "Office beam steel", _mSteel, -9.25f,
                          1f, Yf - 0.3f - 0.45f, Yf - 0.3f, bz - FuelHeat, bz + FuelHeat, false);
            }

            // The steel columns carrying the office.
            foreach (var cx in new[] { -27f, -18.5f, -5f, 0.7f })
                foreach (var cz in new[] { 23.199999f, 32.7f })
                    BoxMM(root, "Office column steel", _mSteel, cx - 0.18f, cx + 0.18f, Apron - GInset,
                          Yf - 0.3f, cz - 0.18f, cz + 0.18f, true);

            // His rug.
            BoxMM(root, "His rug", _mRug, -12.8f, -10f, Yf, Yf + 0.012f, 26.75f, 29.25f, false);
        }

        private Transform Leaf(Transform parent, string name, float hingeX, float side,
                               out BoxCollider col)
        {
            // A hinged leaf: the pivot on the hinge edge, the plate to the far side of it.
            var hinge = new GameObject(name + " hinge").transform;
            // The hinge sits at Yf - 0.04. The 0.08 m thick leaf is centred on it, so its top is
            // flush with the floor.
            hinge.SetParent(parent, false);
            hinge.localPosition = new Vector3(hingeX, Yf - 0.04f, TZ); // flush, no step
            // -side * 0.5 puts the 0.99 m leaf's centre half a metre from the hinge, on the side
            // away from the hinge edge.
            var pill = Box(hinge, name, _mStone,
                           new Vector3(-side * 0.5f, 0f, 0f), new Vector3(0.99f, 0.08f, 1.98f), true);
            // The leaf's collider is returned through col, so the caller can use it apart from the
            // leaf's transform.
            col = pill.GetComponent<BoxCollider>();
            Box(pill, "Leaf plate steel", _mSteel, new Vector3(0f, 0.52f, 0f), new Vector3(1f, 0.06f, 1f), false);
            return hinge;
        }

        /// <summary>The office's ventilation grilles, as office-local (at, size) pairs.</summary>
        private System.Collections.Generic.IEnumerable<(Vector3 at, Vector3 size)> VentsLocal()
        {
            // The first four grilles sit in the north wall (z 23.13) and the south wall (z 32.77),
            // thin in z.
            yield return (new Vector3(-6.8f, Yf + 0.22f, 23.130001f), new Vector3(0.7f, 0.3f, GInset));
            yield return (new Vector3(-0.8f, Yf + 0.22f, 23.130001f), new Vector3(0.7f, 0.3f, GInset));
            yield return (new Vector3(-6f, Yf + 0.22f, 32.77f), new Vector3(0.7f, 0.3f, GInset));
            yield return (new Vector3(-2f, Yf + 0.22f, 32.77f), new Vector3(0.7f, 0.3f, GInset));
            // The east wall's pair.
            yield return (new Vector3(0.77000004f, Yf + 0.22f, RamFull), new Vector3(GInset, 0.3f, 0.7f));
            // The east-wall pair at x 0.77 swaps the size's x and z, so they are thin across the
            // wall.
            yield return (new Vector3(0.77000004f, Yf + 0.22f, 30f), new Vector3(GInset, 0.3f, 0.7f));
        }

        private void BuildStair()
        {
            var root = new GameObject("The office stair").transform;
            root.SetParent(_set, false);

            var run = 10.3f;
            // The rise is the full height from the ground to the office floor.
            var rise = Yf - Apron;
            const int N = 38;                   // steps, tops only
            // With 38 steps, each tread climbs rise / 38 and advances 10.3 / 38, about 0.271 m.
            var stepY = rise / N;
            var stepX = run / N;
            var ang = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
            // The rotation about z by the slope angle makes the ramp's local x run up the stair.
            var rot = Quaternion.Euler(0f, 0f, ang);
            var up = rot * Vector3.up;
            // The hypotenuse gets 0.4 m added, so the ramp overruns its ends.
            var length = Mathf.Sqrt(run * run + rise * rise) + 0.4f;
            var mid = new Vector3(-9.85f, (Apron + Yf) * 0.5f, StairZ);
            var along = rot * Vector3.right;

            // One physics-valid ramp along the treads.
            var ramp = new GameObject("Stair ramp (walked)", typeof(BoxCollider)).transform;
            ramp.SetParent(root, false);
            // The ramp is shifted GStep down its own normal and 0.2 back along the slope from the
            // stair's midpoint.
            ramp.localPosition = mid - up * GStep - along * 0.2f;
            ramp.localRotation = rot;
            ramp.GetComponent<BoxCollider>().size = new Vector3(length, 0.3f, 1.6f);
            _heldRamp = ramp.GetComponent<BoxCollider>();
            // The ramp is kept in _heldRamp and added to the motor's static RampsThatHold list.
            SwingPlayerMotor.RampsThatHold.Add(_heldRamp);

            // The treads, one at a time.
            for (var i = 0; i < N; i++)
            {
                var x0 = StairFootX + i * stepX;
                // Tread i's top sits at the middle of its step height, Apron + (i + 0.5) * stepY.
                var y = Apron + (i + 0.5f) * stepY;
                // Each tread is widened 0.02 m at both ends so neighbouring treads overlap.
                BoxMM(root, "Stair tread steel", _mSteel, x0 - 0.02f, x0 + stepX + 0.02f,
                      y - GInset, y, 21.1f, 22.699999f, false);
            }

            // The stringers both sides.
            foreach (var s in new[] { -1f, 1f })
            {
                // The stringers, like the rails below, get the ramp's rotation so they follow the
                // slope.
                Box(root, "Stair stringer steel", _mSteel,
                    new Vector3(mid.x, mid.y - FuelHeat, StairZ + s * 0.83f), new Vector3(length, BlastK, 0.06f), false).localRotation = rot;
            }
            // The rails, their posts and the hidden guards both sides.
            foreach (var s in new[] { -1f, 1f })
            {
                var zc = StairZ + s * 0.83f;
                Box(root, "Stair rail steel", _mSteel,
                    new Vector3(mid.x, mid.y + 0.95f, zc), new Vector3(length, GInset, GInset), false).localRotation = rot;
                // Eight posts per side at t = 1/9 to 8/9; both ends are left without a post.
                for (var i = 1; i < 9; i++)
                {
                    var t = i / 9f;
                    var px = Mathf.Lerp(StairFootX, -4.7f, t);
                    var py = Mathf.Lerp(Apron, Yf, t);
                    BoxMM(root, "Stair post steel", _mSteel, px - 0.025f, px + 0.025f, py, py + 0.95f,
                          zc - 0.025f, zc + 0.025f, false);
                }
                // The guards lie just outside the tread span of z 21.1 to 22.7: 21.04 to 21.10 on
                // one side, 22.70 to 22.76 on the other.
                var gz0 = s < 0f ? 21.04f : 22.699999f;
                var gz1 = gz0 + 0.06f;
                StairGuard(root, s < 0f ? "Stair guard (hidden)" : "Stair guard, the office's side (hidden)", gz0, gz1);
            }

            // The landing + its rail.
            BoxMM(root, "Landing steel", _mSteel, -4.7f, LandX1, Yf - 0.2f, Yf, LandZ0, 22.9f, true);
            // The rails are 0.95 to 1 m above the landing, the same height as the stair rail.
            BoxMM(root, "Landing rail steel", _mSteel, -4.7f, LandX1, Yf + 0.95f, Yf + 1f, LandZ0, 20.949999f, false);
            BoxMM(root, "Landing rail steel", _mSteel, -2.35f, LandX1, Yf + 0.95f, Yf + 1f, LandZ0, 22.9f, false);
            // Its guard.
            BoxMM(root, "Landing guard (hidden)", null,
                  -4.7f, LandX1, Yf, Yf + 1f, LandZ0, 20.949999f, true); // back
            // The landing's guards have no material, so they block without being drawn.
            BoxMM(root, "Landing guard (hidden)", null,
                  -4.7f, -4.6499996f, Yf, Yf + 1f, LandZ0, 21.1f, true); // the street side
            BoxMM(root, "Landing guard (hidden)", null,
                  -2.35f, LandX1, Yf, Yf + 1f, LandZ0, 22.9f, true); // the office side
            // Its two legs down to the street.
            foreach (var lx0 in new[] { PanelX, -2.3999999f })
                BoxMM(root, "Landing leg steel", _mSteel,
                      lx0 - 0.06f, lx0 + 0.06f, Apron - GInset, Yf - 0.2f, 20.94f, 21.06f, false);
        }


        /// <summary>A hidden guard along the stair's side, as a convex mesh collider.</summary>
        private void StairGuard(Transform parent, string name, float z0, float z1)
        {
            // An extruded quad whose faces all wind outward, so the convex hull is the guard.
            var mesh = new Mesh
            {
                name = name, hideFlags = HideFlags.DontSave,
                vertices = new[]
                {
                    new Vector3(StairFootX, Apron - FuelHeat, z0), new Vector3(-4.7f, Yf - FuelHeat, z0),
                    new Vector3(-4.7f, Yf + 1f, z0), new Vector3(StairFootX, Apron + 1f, z0),
                    new Vector3(StairFootX, Apron - FuelHeat, z1), new Vector3(-4.7f, Yf - FuelHeat, z1),
                    new Vector3(-4.7f, Yf + 1f, z1), new Vector3(StairFootX, Apron + 1f, z1),
                },
                triangles = new[]
                {
                    0, 2, 1, 0, 3, 2,    // ramp side (outward -Z)
                    4, 5, 6, 4, 6, 7,    // street side (outward +Z)
                    0, 1, 5, 0, 5, 4,    // bottom (outward -Y)
                    3, 7, 6, 3, 6, 2,    // top (outward +Y)
                    0, 4, 7, 0, 7, 3,    // tread end (outward -X)
                    1, 2, 6, 1, 6, 5,    // landing end (outward +X)
                },
            };
            // Bounds are recalculated after the vertices and triangles are set. The mesh is kept
            // in _stairMeshes, and DontSave keeps it out of saved scenes.
            mesh.RecalculateBounds();
            _stairMeshes.Add(mesh);
            var guard = new GameObject(name, typeof(MeshCollider));
            guard.transform.SetParent(parent, false);
            var col = guard.GetComponent<MeshCollider>();
            col.sharedMesh = mesh;
            // The collider is marked convex, so its shape is the hull of the eight vertices: the
            // 0.06 m slab between z0 and z1, from the stair's foot to the landing.
            col.convex = true;
        }

        /// <summary>Near the stair, caps the player's speed on it relative to her walk
        /// speed; away from it, lifts the cap again.</summary>
        private void StepStairs(Vector3 me)
        {
            // The cap is set only while _motor and _set exist and NearStair holds; returning here
            // skips the reset below.
            if (_motor != null && _set != null && NearStair(me))
            {
                // Under super speed a fixed walk of 3.846 is used in place of the motor's
                // walkSpeed.
                var walk = SwingAbilityWheel.SuperSpeedActive ? 3.8461537f : _motor.walkSpeed;
                // The cap is run speed over walk speed: run 8 and walk 4 give 2. The divisor never
                // drops below 0.5, so a walk of 0.2 still gives 8 / 0.5 = 16.
                SwingPlayerMotor.StairCap = _motor.runSpeed / Mathf.Max(0.5f, walk);
                _stairCapped = true;
                return;
            }
            // The _stairCapped flag makes the cap reset to 0 just once, after leaving the stair.
            if (_stairCapped)
            {
                SwingPlayerMotor.StairCap = 0f;
                _stairCapped = false;
            }
        }
    }
}
