using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.SocialPlatforms;
using Unity.Services.Authentication;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using System.Collections.Generic;
using Swing;

namespace Swing.UnityPort
{
    /// <summary>SWING-DAM, live in the city.</summary>
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>Raise the harbor dam if this island has one on it; true if it is standing.</summary>
        public static bool Build()
        {
            // A second call while built does nothing and still reports that the dam is standing.
            if (Built) return true;
            SiteFrame now = SiteNow();
            // No site frame or no island: nothing is built and false is returned.
            if (!now.ok || _isle == null)
            {
                Debug.LogWarning("[SWING] dam · no island here (no far notch with an avenue to it, or the city has not built it) — not built.");
                return false;
            }
            float t = Time.realtimeSinceStartup;
            Frame(now);
            Raise(now);
            // Bounds are in internal units; dividing by U gives metres for the log.
            Vector2 c = (_isleMin + _isleMax) * 0.5f / U, sz = (_isleMax - _isleMin) / U;
            Debug.Log($"[SWING] dam · built HARBOR DAM on its island: middle ({c.x:0}, {c.y:0}) m, {sz.x:0} x {sz.y:0} m, plateau {5f:0.0} m " +
                $"({7.071006f:0.0} over the sea), {CompassOf(Dir(Vector3.back))} of the city; the bridge from the avenue's end at " +
                $"({_site.cityCoast.x / U:0}, {_site.cityCoast.y / U:0}) m, {Channel:0} m across the channel, deck {G:0.00} → {DeckYL(BridgeLen * 0.5f) + Rise:0.0} (mid-span) → {5f:0.0} m, " +
                $"towers {TowerTopCity.y:0} m; barrier {(BridgeClosed ? "CLOSED" : "open")}; pier T-head at ({BoatBerth.position.x:0}, {BoatBerth.position.z:0}), yacht heading {BoatBerth.rotation.eulerAngles.y:0}; " +
                $"gate ({OutsideGate.x:0}, {OutsideGate.z:0}), truck bay ({TruckBay.x:0}, {TruckBay.z:0}), checkpoint ({CheckpointDesk.x:0}, {CheckpointDesk.z:0}), " +
                $"hall entry ({TurbineHallEntry.x:0}, {TurbineHallEntry.z:0}), ropes ({RopeStart.x:0}, {RopeStart.y:0.0}, {RopeStart.z:0}) to ({RopeEnd.x:0}, {RopeEnd.y:0.0}, {RopeEnd.z:0}), " +
                $"chamber ({ChamberCentre.x:0}, {ChamberCentre.z:0}) floor {ChamberFloorY:0.00} m, escape door ({EscapeDoorAt.x:0}, {EscapeDoorAt.z:0}), " +
                $"light column {LightTop.y:0} → {LightBottom.y:0.0} m, dish top {_dishTop + Rise:0} m; spillway shore ({SpillwayShore.x:0}, {SpillwayShore.y:0.0}, {SpillwayShore.z:0}); " +
                $"{_made} pieces, {_filedWalls} walls and {_filedFloors} floors in the city's box list, " +
                $"{GuardPosts.Count} guard posts, {PatrolLoops.Count} patrol loops, {CasePath.Count} case waypoints (+{PierCasePath.Count} from the pier), {Fixtures} light fittings; " +
                $"{(Time.realtimeSinceStartup - t) * 1000f:0} ms");
            return true;
        }

        /// <summary>Take it down again; the island it stood on stays raised, like every cut street.</summary>
        public static void Strike()
        {
            // Clear runs even when no object exists, so a half-built state is still reset.
            if (_it != null) Destroy(_it.gameObject);
            Clear();
            Debug.Log("[SWING] dam · struck (the facility, the bridge and the pier taken down; the island stays)");
        }

        /// <summary>Return the place to how a fresh run finds it: gates and doors shut, the bridge open and no
        /// alarm, the test's readers at STANDBY. Called after every report (even the ones standing alone) so one
        /// attempt's job can never arrive at the next one; only the boards have to be up.</summary>
        public static void ResetState()
        {
            // With nothing built there is nothing to reset.
            if (!Built) return;
            GateOpen(false, true);                        // straight to CLOSED, and held a few seconds
            // everyone starts from shut: closed, unlocked and put back to its respawn mark — the pier's roller
            // door and the pond's net stand OPEN, as the place looks before he has done anything
            for (int i = 0; i < _doors.Count; i++)
            {
                DamDoor d = _doors[i];
                if (d == null) continue;
                d.locked = d.handShut = false;             // the slow close left running when the room's door went down
                // -99 puts the last hold far in the past, so no hold is active.
                d.heldAt = -99f;
                d.awayT = 0f;
                d.Snap(d.restOpen);
            }
            // the hinged halves belong to the city and have their own doors: shut, and NOT locked by the last
            // room he locked (he opens and closes them himself)
            foreach (var h in _swingDoors)
                if (h != null) h.SetOpen(false, true);
            SetBridgeClosed(false);                         // the cut is over: the bridge can carry him again
            HoldBridgeOpen(false);                          // and the hold (back to the arrival rule) is over too
            SetAlarm(false);
            AlarmLevel = 1f;                               // and a hunter standing up there goes back to ROUTINE
            SearchlightTarget = null;
            SetSearchlights(false);
            RepairSearchlights();                          // and the reset mends a lamp he shot out the day before
            // the unloading door, fully closed and off the deck's edge
            _pierLift.Snap(1);
            _yardLift.Snap(0);
            // Doors 14 and 15 belong to the two lifts and are set to match where each lift now
            // stands; the count check keeps a short list from throwing.
            if (_doors.Count > 15) { _doors[14]?.Snap(_pierLift.At == 1); _doors[15]?.Snap(_yardLift.At == 1); }  // unlocked, and put back to its respawn mark
            Lift.Snap(0);                                                       // the hoist back to the near bay
            if (_doors.Count > CastBarracuda) _doors[CastBarracuda]?.Snap(true); // and the door back in its slot
            CaseLift.Snap(0);                              // and the case back in its bay, waiting for its PLACE
            DishIsGround = false;                          // and the moon is back waiting on its trucks
            SetCountdown(-1f, true);                       // the test's boards at STANDBY
            // Only indices present in both lists are restored, so lists of different lengths
            // cannot throw.
            for (int i = 0; i < LooseProps.Count && i < _propHome.Count; i++)      // and the loose props go back to their marks
                if (LooseProps[i] != null) LooseProps[i].SetPositionAndRotation(_propHome[i].position, _propHome[i].rotation);
            ReadersLocked = false;                         // and the locked rooms go back to asking for their keycard
            ResetWayOut();                                 // and the way out shuts behind him
            EscapeView = false;                            // and the train's eyes-out picture pulls back in
            ForceYardLamps = false;                        // and the night puts its own lights back where they were
            Interiors(false);                              // the rooms are his again
            InsideOff(false);
            BridgeShut(false, 12f);
            RepairShotFittings();                          // and everything he shot out last run is mended by this one
            Debug.Log("[SWING] dam · state reset: gates and doors shut and none locked (they open by themselves as he comes up to them), bridge open, alarm and searchlights off, lift down, hoist at the near bay, the test's boards at STANDBY");
        }

        static void Clear()
        {
            Surface();
            ForgetWayOut();
            EscapeView = false;                            // and the train's eyes-out picture pulls back in
            ForceYardLamps = false;
            _viewK = 0f;
            _inside.Clear(); _insideHeld.Clear(); _insideFor = null; _insideOff = false; _insideOutT = 0f;
            _insideSea = 0; _seaRoute = null; _seaRouteFor = null;
            _insideShut = false; _shutHidden = false;  // its light went down with its model
            _shutList.Clear(); _shutHeld.Clear(); _shutLights.Clear(); _shutWork.Clear();
            _bridgeWall = null;
            _it = null; _root = null;
            for (int i = 0; i < _meshes.Count; i++) if (_meshes[i] != null) Destroy(_meshes[i]);
            _meshes.Clear(); _zones.Clear(); _rocks.Clear(); Ropes.Clear(); SocketStands.Clear(); JewelPath.Clear(); FireVents.Clear(); ArcPoints.Clear(); WindowPosts.Clear(); LooseProps.Clear();
            _propHome.Clear();
            CasePath.Clear(); PierCasePath.Clear(); ShoreSearch.Clear(); GuardPosts.Clear(); PatrolLoops.Clear(); BlastDoors.Clear();
            _doors.Clear(); _beacons.Clear(); _searchlights.Clear(); _aviationLamps.Clear(); _fixtures.Clear(); _arms.Clear(); _spills.Clear(); _blockers.Clear(); _rounds.Clear(); _outdoorLamps.Clear(); _fitLinks.Clear(); _wash.Clear(); _pool.Clear();
            _swingDoors.Clear(); _archways = 0; _doorways.Clear();
            ForgetHelipad();
            ForgetSea();
            ForgetMako(false);                              // the motor's place records are empty; a mako it let fly meanwhile is still out there
            _barrier = null; _gateLeaf = null; _gateOpen = false; _gateK = 0f; _alarm = false; _search = false;
            AlarmForget(); ForgetBridge(); Lift.Forget(); _pierLift.Forget(); _yardLift.Forget(); CaseLift.Forget();
            _filedFloors = _filedWalls = _made = 0;
            SwingPlayerMotor.StairCap = 0f;
            for (int i = 0; i < 3; i++) SwingOcean.Shelter(i, default, 0f, 1f); // and the sea forgets its wake shelf
            DishIsGround = false;
            ForgetStory();
        }

        /// <summary>
        /// Inland direction sets the local +Z; _inv turns world directions back into the site
        /// frame.
        /// </summary>
        static void Frame(SiteFrame s) { _o = s.origin; _rot = Quaternion.LookRotation(new Vector3(s.inland.x, 0, s.inland.y), Vector3.up); _inv = Quaternion.Inverse(_rot); }

        /// <summary>Raise the island from the terrain under it; its pieces are kept apart from the facility's.</summary>
        static void RaiseIsland()
        {
            GameObject o = new GameObject("HarborDamIsland");
            if (_parent != null) o.transform.SetParent(_parent, false);
            o.transform.SetPositionAndRotation(_o, _rot);
            _isle = o.transform;
            // Meshes made by Terrain are moved off the facility list onto the island's own, so
            // Clear, which destroys _meshes, leaves the island standing.
            int keep = _meshes.Count;           // record the island's own pieces
            Terrain();
            for (int i = keep; i < _meshes.Count; i++) _isleMeshes.Add(_meshes[i]);
            _meshes.RemoveRange(keep, _meshes.Count - keep);
        }

        static void Raise(SiteFrame s)
        {
            _doors.Clear();
            // The first ReceivingDoorIndex slots are kept as empty places so door indices stay
            // fixed; those doors fill them later.
            for (int i = 0; i < ReceivingDoorIndex; i++) _doors.Add(null);          // the island's own doors, which raise NOT here but with the receiving ground's own doors right after it
            GameObject o = new GameObject("HarborDam");
            if (_parent != null) o.transform.SetParent(_parent, false);
            o.transform.SetPositionAndRotation(_o, _rot);
            _root = o.transform;
            _it = o.AddComponent<SwingDam>();
            _blockers.Clear(); _rounds.Clear(); _insidePosts.Clear(); _flights.Clear(); _landings.Clear();
            _out = Group("Outside", null);
            _in = Group("Inside", null);                                           // the rooms inside, which InsideOff hides
            Bridge();
            Approach();
            Pier();
            FindWarehouseDock();
            LayShelters();
            // Steps that may throw are wrapped, so one failing part logs its error and the rest of
            // the facility still builds.
            try { Underground(); } catch (System.Exception e) { Debug.LogException(e); }  // descent + tunnels + pier gate
            Perimeter();
            Gate();
            TheDam();
            Treatment();
            Switchyard();
            LinesOut();
            Watchtowers();
            BuildHelipad();                                                        // the roof pad and the crew the test brings
            YardDressing();                                                         // the props that make the open ground read as used
            Rocks();
            NavMarks();
            Checkpoint();
            CorridorA();
            CorridorB();
            Hall();
            CorridorC();
            Tower();
            Chamber();
            ControlRoom();
            Shaft();
            Escape();
            Dish();                                                                 // its generators behind it: the test starts here
            CaseRoute();
            try { SeaRoute(); } catch (System.Exception e) { Debug.LogException(e); }  // after the chamber and the escape: a coastal route branches off both
            Security();
            try { Story(); } catch (System.Exception e) { Debug.LogException(e); }   // the animated props and the set pieces, and the outrun
            try { Sea(); } catch (System.Exception e) { Debug.LogException(e); }  // and the pond: its tanks and its night gang
            try { ShootableFittings(); } catch (System.Exception e) { Debug.LogException(e); }  // the facility's lamps that a round can put out
            // The city's obstacle cache is dropped after the walls and floors are filed, so
            // routing sees them.
            SwingCityBoxes.InvalidateObstacleCache();
            RouteCheck();
            int di = 0, dc = 0, ld = 0;
            foreach (DamDoor d in _doors) if (d != null) { di++; if (d.auto) dc++; if (d.lift != null) ld++; }
            Debug.Log($"[SWING] dam · doors: {di + _swingDoors.Count} working — {di} sliding ({dc} open by themselves as he comes up to them, {ld} of them and of the gates by their lift standing there), {_swingDoors.Count} swing doors on Y — and {_archways} archways");
            _it._lightsAt = 0f;
            // The bridge's closed state is applied again after the build, so its wall is set to
            // match the saved flag.
            SetBridgeClosed(_bridgeClosed, true);                                  // and the bridge's own wall takes it off line again
            for (int i = 0; i < _arms.Count; i++) SwingReplay.Keep(_arms[i]);      // and the replay keeps the turning arms
            foreach (Beacon b in _beacons) if (b.rotor != null) SwingReplay.Keep(b.rotor);
            foreach (Searchlight l in _searchlights) if (l.head != null) SwingReplay.Keep(l.head);
        }

        /// <summary>The compass word for a world direction (the decision log keeps the city's own words).</summary>
        static string CompassOf(Vector3 d)
        {
            // The dominant axis picks the word; a tie goes to north or south.
            return Mathf.Abs(d.x) > Mathf.Abs(d.z) ? (d.x > 0 ? "east" : "west") : (d.z > 0 ? "north" : "south");
        }

        /// <summary>Hook the camera pass and the end-of-frame undo.</summary>
        void OnEnable()
        {
            // Removing before adding keeps the handler hooked once, however many times the
            // component is enabled.
            Camera.onPreCull -= DeepPreCull;               // never twice
            Camera.onPreCull += DeepPreCull;
            StartCoroutine(DeepFrameEnd());
        }

        /// <summary>Turn the mapped site off.</summary>
        void OnDisable()
        {
            // When a stale component is disabled while another raise is standing, the live clamp
            // and hooks are left alone.
            if (_it != this && _it != null) return;        // a stale handle does not undo a raise that is standing
            UnityEngine.Camera.onPreCull -= DeepPreCull;   // the mapped face goes away if the mod turns off
            Surface();                                     // and none of its faces stays clamped
        }

        void OnDestroy()
        {
            // Only the live component tears the dam down, so destroying an old copy cannot clear a
            // newer raise.
            if (_it != this) return;                       // a stale component does not take a raised dam down
            GiveBackExposure();                            // the auto-exposure back before the body goes
            Clear();
        }

        /// <summary>The save reloaded: forget the references (gone with the scene) but keep the tunable fields,
        /// so an ARMY-tuned distance still takes effect on next load; earth restores itself with the scene.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            // At subsystem registration static state outlives the scene, so the handler and every
            // static list are cleared here; the tunable fields are kept on purpose.
            UnityEngine.Camera.onPreCull -= DeepPreCull;   // the new scene's camera culls through no dead callback
            _deep = _clamped = false; _clampCam = null;
            _unseen.Clear(); _showUntil = 0f; EscapeView = false; ForceYardLamps = false; _viewK = 0f; _cascSet = false;
            _inside.Clear(); _insideHeld.Clear(); _insideFor = null; _insideOff = false; _insideOutT = 0f; _viewSaid = false;
            _insideSea = 0; _seaRoute = null; _seaRouteFor = null;
            _insideShut = false; _shutHidden = false;  // the value is dead with its scene
            _shutList.Clear(); _shutHeld.Clear(); _shutLights.Clear(); _shutWork.Clear();
            _bridgeWall = null;
            _it = null; _root = null;                       // handle references die with the scene
            _parent = null; _isle = null; _siteFor = -1; _site = default;
            _isleSu = System.Array.Empty<Vector2>(); _isleMeshes.Clear();
            _meshes.Clear(); _zones.Clear(); _rocks.Clear(); Ropes.Clear(); SocketStands.Clear(); JewelPath.Clear(); FireVents.Clear(); ArcPoints.Clear(); WindowPosts.Clear(); LooseProps.Clear();
            _propHome.Clear();
            CasePath.Clear(); PierCasePath.Clear(); ShoreSearch.Clear(); GuardPosts.Clear(); PatrolLoops.Clear(); BlastDoors.Clear();
            _doors.Clear(); _beacons.Clear(); _searchlights.Clear(); _aviationLamps.Clear(); _fixtures.Clear(); _arms.Clear(); _spills.Clear(); _blockers.Clear(); _rounds.Clear(); _outdoorLamps.Clear(); _wash.Clear(); _pool.Clear();
            _swingDoors.Clear(); _archways = 0; _doorways.Clear();
            ForgetHelipad();
            ForgetSea();
            ForgetMako(true);                              // the field handle dies too: the mods in the book restart from zero
            _gateOpen = false; _gateK = 0f; _alarm = false; _search = false; GateAuto = true; ReadersLocked = false;
            AlarmForget(); _bridgeClosed = false; ForgetBridge(); Lift.Forget(); _pierLift.Forget(); _yardLift.Forget(); CaseLift.Forget();
            // A stair cap left over from the last scene would keep the player motor capped in the
            // new one.
            SwingPlayerMotor.StairCap = 0f;                // and the stairs let him walk again (a dangling cap is how "the stairs stopped working" happens)
            SearchlightTarget = null;
            SearchlightShotOut = null;
            DishIsGround = false;
            SharkGlassHit = null;
            ForgetStory();                                  // every fitting handle and the cut record: a new scene has none of them
            _count = -1f; _countRunning = false; _countText = null;  // and the countdown's handles and saved state are gone with its scene
        }

        /// <summary>Everything the dam does between frames.</summary>
        void Update()
        {
            if (_root == null) return;
            // The motor is searched for at most twice a second while it is missing.
            if (_motor == null && Time.unscaledTime - _lookedAt > 0.5f)
            {
                _lookedAt = Time.unscaledTime;
                _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            }
            float e = Time.deltaTime;
            Vector3 p = _motor != null ? _motor.transform.position : _o;
            Camera cam = Camera.main;                      // the eyes: the sea nurses read where they are LOOKING
            Vector3 eye = cam != null ? cam.transform.position : p;
            float off = new Vector2(p.x - _o.x, p.z - _o.z).magnitude;

            StepGate(p, e);                                // the car park's barrier; arriving at night opens it for a while
            StepBridge(p, e);                              // the bridge: opening slowly, keeping open once he is up on it
            StepAutoDoors(p, e);                           // the letter-opener slabs: open by themselves as he comes up to them
            for (int i = 0; i < _doors.Count; i++) _doors[i]?.Step(e);
            StepCountdown(e);
            if (!_insideShut) StepStory(p, e);         // the animated props and the set pieces of this level
            Lift.Step(e);
            CaseLift.Step(e);
            StepAlarm(e);
            StepSearchlights(e);
            StepNight();                                   // lamps back on at dusk, out at dawn
            StepHelipad();
            StepLiftGates();                              // the bay's gates open for a rising lift, shut when it is away
            StepSea(eye, p, e);                            // the buoy pond: tanks, hiding, hunt, strikes; and the net
            StepApex(eye, p, e);                            // the glass box and its beam, and the mako hunting under the floodlights
            StepMako();
            StepStairs(p, _motor);                          // the bank steps: and the way back down while the pond runs
            if (!_insideShut) StepHallEscape(p, e);        // the hall breaks open behind him, and the way out shuts as soon as he is through it
            // Water and turning arms update only within 700 m of the origin, measured flat.
            if (off < 700f)
            {
                StepWater(e, off);
                for (int i = 0; i < _arms.Count; i++) if (_arms[i] != null) _arms[i].Rotate(0f, e * 4.5f, 0f, Space.Self);
            }
            // the aviation beacons: a red flash, a material swap only when it turns over
            bool blink = Mathf.Repeat(SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time, 1.65f) < 0.45f;
            // Materials are swapped only when the blink state flips, not every frame.
            if (blink != _blink)
            {
                _blink = blink;
                for (int i = 0; i < _aviationLamps.Count; i++) if (_aviationLamps[i] != null) _aviationLamps[i].sharedMaterial = _blink ? _aviation : _aviationOff;
            }
            // the renderer/light pool (switched lightly, ~4 Hz)
            if (Time.unscaledTime >= _lightsAt) { _lightsAt = Time.unscaledTime + 0.25f; PoolLights(eye, p); }
            Sounds(p, off, e);
            // where the eyes are held, calm the auto-exposure, easing back on the way out
            bool berth = Holds(eye);
            // The weight eases over 0.6 s, so the exposure change fades in and out instead of
            // jumping at the zone edge.
            _exposeK = Mathf.MoveTowards(_exposeK, berth ? 1f : 0f, e / 0.6f);
            if (_exposeK > 0f) ExposeForTheRoom(_exposeK);
            else GiveBackExposure();
        }

        /// <summary>Calm the auto-exposure by <paramref name="k"/> 0..1 — eased, so the lighting settles
        /// instead of jumping when the zone turns over.</summary>
        void ExposeForTheRoom(float k)
        {
            if (_post == null && Camera.main) _post = Camera.main.GetComponent<SwingPostFX>();
            if (_post == null) return;
            // The first call saves the original strength; -1 means "not saved", and
            // GiveBackExposure restores it and resets the marker to -1.
            if (_ae0 < 0f) _ae0 = _post.autoExposureStrength;
            _post.autoExposureStrength = Mathf.Lerp(_ae0, _ae0 * BerthCalm, k);
        }

        void GiveBackExposure()
        {
            if (_post != null && _ae0 >= 0f) _post.autoExposureStrength = _ae0;
            _ae0 = -1f;
        }

        /// <summary>One line on what the eyes-out view sets: the far plane, the shadows, the pool lamps and the hidden interiors.</summary>
        public static string EscapeViewLine =>
            $"far {SwingArmyOptions.Far(IslandFar):0} m, the moon's shadows {SwingArmyOptions.Shadow(60f):0} m in {SwingArmyOptions.CascadesOr(2)} cascades, " +
            $"{SwingArmyOptions.Lamps(SwingRenderPath.Deferred ? 6 : 4)} pool lamps ({SwingArmyOptions.LampShadows(1)} shadowed), interiors hidden " +
            (SwingArmyOptions.RoomsHidden ? $"{InteriorsCount()} ({_insideSea} of them under the sea: the sea hall and its tube)" : "0 (drawn: the ARMY tab)");

        /// <summary>Deep: below the sea line and in (or right at) one of the sea rooms or the lift shafts.</summary>
        static bool Deep(Vector3 p)
        {
            Vector3 l = Loc(p);
            // Local y below -7.8816566 is the sea line used everywhere in this file; anything
            // above it is never deep.
            if (l.y > -7.8816566f) return false;
            for (int i = 0; i < _zones.Count; i++)
            {
                Zone z = _zones[i];
                if (z.name != "seahall" && z.name != "seatube" && z.name != "pierlift" && z.name != "yardlift") continue;
                // Each sea room and lift shaft is padded by 1.5 m on every side, so standing in
                // its doorway still counts as deep.
                if (l.x > z.a.x - 1.5f && l.x < z.b.x + 1.5f && l.y > z.a.y - 1.5f && l.y < z.b.y + 1.5f
                    && l.z > z.a.z - 1.5f && l.z < z.b.z + 1.5f) return true;
            }
            return false;
        }

        /// <summary>Under a roof: in one of the roofed rooms, or inside the tower below its top.</summary>
        static bool Roofed(Vector3 p)
        {
            Vector3 l = Loc(p);
            for (int i = 0; i < _zones.Count; i++)
            {
                Zone z = _zones[i];
                // Roofed zones are padded by 0.55 m across and 0.5 m up and down, so walls and
                // sills count as inside.
                if (l.x >= z.a.x - 0.55f && l.x <= z.b.x + 0.55f && l.z >= z.a.z - 0.55f && l.z <= z.b.z + 0.55f
                    && l.y >= z.a.y - 0.5f && l.y <= z.b.y + 0.5f
                    && System.Array.IndexOf(RoofedZones, z.name) >= 0) return true;
            }
            // The tower is a cylinder: from local y -1 up to its top, with a radius padded by 0.55
            // m, compared squared to skip a square root.
            if (l.y > -1f && l.y < _towerTop)
                return (new Vector2(l.x, l.z) - _towerC).sqrMagnitude < (_towerR + 0.55f) * (_towerR + 0.55f);
            return false;
        }

        /// <summary>Runs in every camera's pre-cull. Another game camera that draws the default layer gets
        /// everything back and holds the geometry for a second; the main camera, when he is deep under the sea
        /// or roofed in (or the eyes-out view is easing), has its far plane and the shadow distance capped —
        /// never raised — and the hidden interiors switched. The end of the frame undoes the clamp.</summary>
        static void DeepPreCull(Camera cam)
        {
            if (_it == null || _root == null || cam == null) return;
            if (cam != Camera.main)
            {
                if (cam.cameraType == CameraType.Game && (cam.cullingMask & 1) != 0)
                {
                    // Any other game camera that draws layer 0 pauses every geometry flip for one
                    // second, so that view never catches rooms or the deep geometry hidden.
                    _showUntil = Time.unscaledTime + 1f;   // a different eye over the map: no geometry flip this second
                    if (_deep) { _deep = false; Unseen(false); } Interiors(false); ShutRenderers(false);  // and the watched room's renderers come back
                }
                return;
            }
            bool isDeep = false, isRoofed = false, near = false, eyesOut = false;
            // A culling mask of 0 draws nothing, so this pass leaves the clamp state as it is.
            if (_it._motor != null && cam.cullingMask != 0)    // a pass that renders nothing does not repass the settings
            {
                Vector3 high = _it._motor.transform.position + Vector3.up * 0.5f, low = cam.transform.position;
                // The checks run only within 320 m of the site origin; farther off nothing is
                // clamped.
                if ((high - _o).sqrMagnitude < 320f * 320f)
                {
                    // Deep needs both the head point and the camera below the sea line, with the
                    // camera within 60 m of the head; a camera swung out over the water does not
                    // count as deep, and neither does any frame inside the one-second hold another
                    // camera starts.
                    isDeep = Time.unscaledTime >= _showUntil && Deep(high) && Loc(low).y < -7.8816566f && (low - high).sqrMagnitude < 60f * 60f;
                    // Roofed needs both the head point and the camera under a roof, so a
                    // third-person camera pulled outside the room keeps the full far plane.
                    isRoofed = !isDeep && Roofed(high) && Roofed(low);
                    near = true;
                    // The eyes-out view works only in open air: never while deep or roofed, and
                    // never while either end of the view stands under a roof.
                    eyesOut = EscapeView && !isDeep && !isRoofed && Time.unscaledTime >= _showUntil && !Roofed(high) && !Roofed(low);
                }
            }
            if (isDeep != _deep) { _deep = isDeep; Unseen(isDeep); }
            // the eyes-out picture is on at once while it holds, and eases back out otherwise
            if (EscapeView && near && !isDeep && !isRoofed) _viewK = 1f;
            else if (_viewK > 0f) _viewK = isDeep || isRoofed ? 0f : Mathf.MoveTowards(_viewK, 0f, Time.unscaledDeltaTime / 2f);
            if (EscapeView && !_viewSaid) { _viewSaid = true; GatherInteriors(); }
            else if (!EscapeView) _viewSaid = false;
            _insideOutT = eyesOut ? _insideOutT + Time.unscaledDeltaTime : 0f;
            // Interiors are hidden only after the eyes-out state has held for 0.3 s, so a single
            // frame of eyes-out does not flip the rooms off and on.
            Interiors(!_insideShut && eyesOut && _insideOutT > 0.3f && SwingArmyOptions.RoomsHidden);
            ShutRenderers(_insideShut && Time.unscaledTime >= _showUntil);
            // When nothing asks for a clamp, the last one is undone now rather than waiting for
            // the frame end.
            if (!isDeep && !isRoofed && _viewK <= 0f) { Unclamp(); return; }
            // The originals are taken only when the clamp first starts, or when it moves to
            // another camera; reading them every frame would save the capped values as the
            // originals.
            if (!_clamped || cam != _clampCam)
            {                                              // the saved originals come off the cameras themselves
                Unclamp();
                _far0 = cam.farClipPlane;
                _shadow0 = QualitySettings.shadowDistance;
                _clampCam = cam;
                _clamped = true;
            }
            else
            {                                               // a value changed by someone else is the new original
                // If the far plane no longer matches what was last written, something else changed
                // it, and that becomes the value put back at the frame end; the 0.01 tolerance
                // allows for float round-trips.
                if (Mathf.Abs(cam.farClipPlane - _farSet) > 0.01f) _far0 = cam.farClipPlane;
                if (Mathf.Abs(QualitySettings.shadowDistance - _shadowSet) > 0.01f) _shadow0 = QualitySettings.shadowDistance;
            }
            // holding below is a CAP, never a raise
            float farSet = Mathf.Min(_far0, isDeep ? Mathf.Max(40f, BelowFar) : IndoorFar);
            float shadowSet = Mathf.Min(_shadow0, 80f);
            if (!isDeep && !isRoofed)
            {
                // The escape view blends from the original toward its cap by _viewK; at _viewK
                // 0.5, with an original of 1000 m and a cap of 400 m, the far plane is 700 m.
                farSet = Mathf.Lerp(_far0, Mathf.Min(_far0, SwingArmyOptions.Far(IslandFar)), _viewK);
                shadowSet = Mathf.Lerp(_shadow0, Mathf.Min(_shadow0, SwingArmyOptions.Shadow(60f)), _viewK);
                // the cascade count caps only further, and is restored with the clamp
                int nc = SwingArmyOptions.CascadesOr(2);
                // The cascade count is saved and lowered only once per clamp, only at full weight,
                // and only when it would go down; Unclamp puts it back.
                if (_viewK >= 1f && !_cascSet && QualitySettings.shadowCascades > nc)
                {
                    _casc0 = QualitySettings.shadowCascades;
                    _cascSet = true;
                    QualitySettings.shadowCascades = nc;
                }
            }
            cam.farClipPlane = _farSet = farSet;
            QualitySettings.shadowDistance = _shadowSet = shadowSet;
        }

        System.Collections.IEnumerator DeepFrameEnd()
        {
            while (true)
            {
                yield return _frameEnd;
                // The camera clamp is undone every frame end, so the next pre-cull always starts
                // from the real values and a clamp cannot outlive a frame.
                Unclamp();                    // the clamp lasts one frame
            }
        }

        static void Unclamp()
        {
            if (_cascSet) { _cascSet = false; QualitySettings.shadowCascades = _casc0; }
            if (!_clamped) return;
            _clamped = false;
            // The far plane goes back to the camera it was read from; Camera.main may have changed
            // since.
            if (_clampCam != null) _clampCam.farClipPlane = _far0;   // the camera the clamp was read from, not Camera.main (which may now be another one)
            QualitySettings.shadowDistance = _shadow0;               // global: no camera knob to save
            _clampCam = null;
        }

        /// <summary>Back to the city as the city knows it: nothing stays clamped, and the hidden geometry is
        /// drawn again.</summary>
        static void Surface()
        {
            Unclamp();
            if (_deep) { _deep = false; Unseen(false); }
            Interiors(false);                        // and his own rooms are drawn again
            InsideOff(false);
            BridgeShut(false, 12f);
        }

        /// <summary>How many renderers the eyes-out view hides.</summary>
        static int InteriorsCount()
        {
            GatherInteriors();
            return _inside.Count;
        }

        /// <summary>The renderers the eyes-out view hides: those wholly inside the yard's hidden rooms, and the
        /// sea route's pieces whose top is below the sea line (loose bodies excepted). Rebuilt only when the
        /// rooms' group has changed.</summary>
        static void GatherInteriors()
        {
            // The list is rebuilt only when the rooms' group object has changed.
            if (_root == null || _in == null || _insideFor == _in) return;
            _insideFor = _in;
            _inside.Clear();
            _in.GetComponentsInChildren(true, _unseenBuf);
            for (int i = 0; i < _unseenBuf.Count; i++)
            {
                Renderer r = _unseenBuf[i];
                if (r == null) continue;
                Bounds b = r.bounds;
                Vector3 c = Loc(b.center), e = b.extents;
                // the eight corners' least and greatest (one island-local pass)
                Vector3 lo = c, hi = c;
                for (int z = 0; z < 8; z++)
                {
                    Vector3 q = Loc(b.center + new Vector3((z & 1) == 0 ? -e.x : e.x, (z & 2) == 0 ? -e.y : e.y, (z & 4) == 0 ? -e.z : e.z));
                    lo = Vector3.Min(lo, q); hi = Vector3.Max(hi, q);
                }
                for (int z = 0; z < _zones.Count; z++)
                {
                    Zone zz = _zones[z];
                    // A renderer counts only if its whole box lies inside a hidden zone and its
                    // centre is at least 0.6 m in from the side walls, so pieces on a wall's edge
                    // stay drawn.
                    if (System.Array.IndexOf(YardHiddenZones, zz.name) >= 0
                        && lo.x >= zz.a.x && lo.y >= zz.a.y && lo.z >= zz.a.z
                        && hi.x <= zz.b.x && hi.y <= zz.b.y && hi.z <= zz.b.z
                        && c.x >= zz.a.x + 0.6f && c.x <= zz.b.x - 0.6f
                        && c.z >= zz.a.z + 0.6f && c.z <= zz.b.z - 0.6f) { _inside.Add(r); break; }
                }
            }
            _unseenBuf.Clear();
            // the sea route, UNDER the sea: read the HIGHEST point, not the centre
            _insideSea = 0;
            var sr = SeaRouteGroup();
            if (sr != null)
            {
                sr.GetComponentsInChildren(true, _unseenBuf);
                for (int i = 0; i < _unseenBuf.Count; i++)
                {
                    Renderer r = _unseenBuf[i];
                    if (r == null) continue;
                    Bounds b = r.bounds;
                    // The top of the bounds is tested, so a piece that reaches above the sea line
                    // stays drawn.
                    if (Loc(new Vector3(b.center.x, b.max.y, b.center.z)).y >= -7.8816566f) continue;
                    if (r.GetComponentInParent<Rigidbody>() != null) continue;   // a loose physics body stays drawn
                    _inside.Add(r); _insideSea++;
                }
                _unseenBuf.Clear();
            }
        }

        /// <summary>The sea route's group: the pool rooms and the whole corridor, under the facility's root.</summary>
        static Transform SeaRouteGroup()
        {
            if (_root == null) return null;
            // The child lookup is cached per root and redone only after a new raise.
            if (_seaRouteFor != _root) { _seaRouteFor = _root; _seaRoute = _root.Find("Sea route"); }
            return _seaRoute;
        }

        /// <summary>The city's node the dam and its island hang under.</summary>
        public static Transform CityRoot => _parent;
    }
}
