/*
 * Holds the working state of the store responder scene and the part of each Response that lets the
 * player take its vehicles. EngineRecord lazily builds and registers a SwingVan for the fire
 * engine. DrivableEngine, EngineNear and EngineAt read that record, and DrivableCruiser, Owns and
 * Grabbed search the _trucks list. LetGo and LetGoCruiser hand a vehicle over in the same order:
 * its crew are put out, sirens, motors and lights are silenced, its root is detached and kept for
 * replay, and its meshes leave _made. Both set _blockersDirty. LetGo may pack up the whole
 * response. P, Loc and DirW convert between world space and a local frame built from _o, _ax and
 * _az.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        #region State

        sealed class Area
        {
            public Vector3 at, sum;
            public float w, heldFor, seenAt;
            public int n;
            public bool sent;
        }
        readonly List<Area> _areas = new List<Area>(8);
        readonly List<(Vector3, float)> _cool = new List<(Vector3, float)>(8);
        float _lookedFor = -9f;
        readonly List<Response> _city = new List<Response>(2);

        sealed class Staff
        {
            public SwingBystanders.Civ c;
            public int look, skin;
            public bool busy, leaving, walking, seen, quick;
            public float freeAt, leftAt;
        }
        #endregion

        public SwingStoreResponders() { }

        sealed partial class Response
        {
            /// <summary>
            /// Fixed for the Response's lifetime. When true, losing the engine or a car never
            /// starts PackUp, and LetGoCruiser also calls TakenFromArrest.
            /// </summary>
            public readonly bool store;
            /// <summary>
            /// Both start true. LetGoCruiser packs the scene up after a car is taken only when fire
            /// is false.
            /// </summary>
            public bool fire = true, police = true;
            public bool live;
            public bool called;
            public bool over;
            public Vector3 fireAt;
            float _t, _calledAt = -1f;
            public bool dead;
            public bool autoCall;
            float _overAt = -1f, _wailAt = -1f;
            float _farFor;
            int _frames, _wails, _queued;
            Transform _root;
            Vector3 _o, _ax, _az;
            float _zKerb, _zEdge, _zC, _zNear, _zNearOut, _zFar, _gapNear, _laneIn, _run, _flow, _dir;
            bool _far, _alongZ;
            Truck _p1, _p2, _engine, _amb;
            bool _barsPosed;
            float _muffle;
            bool _anyWreck;
            Vector2 _nozzleL, _aimL, _targetL;
            Vector3 _target, _outlet, _feed, _backup, _waitNozzle, _crosslay, _pumpSpot, _captainSpot, _compSpot, _perimPost, _perimOut;
            readonly List<Action> _queue = new List<Action>(32);
            /// <summary>
            /// LetGo and LetGoCruiser remove the meshes under a taken vehicle from this list, so it
            /// stops holding meshes that now belong to a detached root.
            /// </summary>
            readonly List<Mesh> _made = new List<Mesh>(64);        // every mesh this built
            readonly List<Material> _ownedMats = new List<Material>(8);
            readonly Vector2[] _c4 = new Vector2[4];
            readonly List<Truck> _trucks = new List<Truck>(4);
            readonly List<Truck> _bars = new List<Truck>(8);
            readonly List<Hand> _hands = new List<Hand>(12);
            readonly List<Vector3> _route = new List<Vector3>(256);
            readonly List<float> _routeAt = new List<float>(256);
            float _routeLen, _radioAt = -99f, _laidAt = -1f, _chargedAt = -1f, _chargeFront = -1f, _waterAt = -1f;

            #region Run of the road

            const float RideMakeIn = 160f, RideDropOut = 240f, RideSeenIn = 60f;
            const int MaxRiding = 12;
            bool _lineLaid, _charged, _waterOn, _flowing;
            float _laid;
            float _layStuck;
            Transform _bundle, _nozzle;
            Vector2 _spotE, _spotP1, _spotP2, _headE, _headP;
            float _angle, _retargetAt, _quietFor;
            Vector3 _aimGoal;
            bool _packing, _leftOff;
            float _packAt, _nextLeave;
            ParticleSystem _drops, _mist;
            ParticleSystem.EmitParams _ep;
            AudioSource _hoseSound;
            AudioLowPassFilter _hoseLp;
            Vector3 _aimNow;
            bool _nozzleHeld;
            float _dropOwed, _mistOwed, _splashOwed, _steamOwed, _backOwed;
            Transform _wet;
            float _wetK;
            Mesh _hoseMesh;
            Transform _hoseT;
            Vector2 _trafficL;
            Vector3 _trafficSpot;
            float _trafficYaw;
            float _sceneLo, _sceneHi;
            float _xTapeE, _xTapeW;
            const float AmbMass = 5200f, AmbTankR = 1.2f, AmbTankLen = 4.6f;
            Transform _cones, _roll;
            int _coneNext;
            float _arrestAt;
            SwingActor _fourA;
            Body _fourBody;
            Hand _cop;
            Transform _cuffs;
            int _carDoor;
            string _subText;
            float _subLen;
            readonly List<Vector3> _hosePts = new List<Vector3>(256);
            readonly List<float> _hoseAt = new List<float>(256);
            float _doorSeenAt = -1f;
            readonly List<Tape> _tapes = new List<Tape>(2);
            readonly HashSet<Tape> _tapeBuilt = new HashSet<Tape>();
            readonly List<Vector3> _coneSpots = new List<Vector3>(12);
            readonly List<int> _coneLine = new List<int>(12);
            readonly List<Rescued> _rescued = new List<Rescued>(2);
            readonly List<Rescued> _tubes = new List<Rescued>(2);
            readonly Dictionary<Hand, Rescued> _medicFor = new Dictionary<Hand, Rescued>(2);
            int _arrest = -1;
            float _fourDownAt = -1f;
            readonly List<Vector3> _round = new List<Vector3>(8);
            float _talkedAt = -9f, _subAt = -9f;
            int _engineNo = 7;

            #endregion

            /// <summary>
            /// The only place store is set, since the field is readonly.
            /// </summary>
            public Response(bool store)
            {
                this.store = store;
            }

            /// <summary>
            /// Returns the engine's van only when the truck is spawned, parked and still in play.
            /// It also requires that the truck is not leaving, gone, loose, burnt or blown, and
            /// that its shell is not dead. Otherwise it returns null. SyncFromRoot runs last, so
            /// the returned van reflects the truck's current transform.
            /// </summary>
            public SwingVan DrivableEngine()
            {
                var tr = _engine;
                if (tr == null || tr.root == null || !tr.spawned || !tr.parked || tr.leaving || tr.gone || tr.loose)
                    return null;
                var van = EngineRecord(tr);
                if (van == null)
                    return null;
                if (tr.burnt || tr.blown || SwingCarDamage.Dead_(van.Shell))
                    return null;
                van.SyncFromRoot();
                return van;
            }

            /// <summary>
            /// Returns null for any truck that is not an Engine. The first call builds the van and
            /// caches it in tr.van before doing anything else. Later calls return that cache, so
            /// RegisterOwned runs once per engine truck.
            /// </summary>
            SwingVan EngineRecord(Truck tr)
            {
                if (tr == null || tr.root == null || tr.kind != Kind.Engine)
                    return null;
                if (tr.van != null)
                    return tr.van;
                var van = new SwingVan
                {
                    kind = SwingVan.Kind.Villain, id = 7, root = tr.root, mass = 14500f, maxHp = 40f, hp = 40f,
                    initialized = true, state = "parked", taken = true,
                };
                // Height and roof come from tr.tall scaled by U, so they follow whatever size the
                // truck was built at.
                van.carKind = new SwingTraffic.Kind
                {
                    k = "fire engine", w = 17.800001f, l = 71.7f, h = tr.tall * U, top = tr.tall * U, m = 14500f,
                    colour = new Color(0.66f, 0.05f, MotorLevel),
                };
                van.cabShift = EngineCabShift;
                tr.van = van;
                van.tankAt = new Vector3(-5.6f, 3f, 14.5f);
                van.tankHalf = new Vector3(1.9f, 1.9f, 3.1999998f);
                // Collects every non-null door, the roll-up shutter if present and all spin parts,
                // then hands them to Bodywork as one list.
                var body = new List<Transform>(16);
                for (int i = 0; i < tr.doors.Length; i++)
                {
                    if (tr.doors[i] != null)
                        body.Add(tr.doors[i]);
                }
                if (tr.rollUp != null)
                    body.Add(tr.rollUp);
                body.AddRange(tr.spin);
                van.Bodywork(body);
                van.SyncFromRoot();
                var car = van.AsCar();
                // The shadow renderer is looked up by child name. If no ContactShadow child
                // exists, car.shadow is left as it was.
                var shadow = tr.root.Find("ContactShadow");
                if (shadow != null)
                    car.shadow = shadow.GetComponent<MeshRenderer>();
                SwingVanController.RegisterOwned(van, true, false);
                return van;
            }

            /// <summary>
            /// One step of a nearest-car search: best and bd arrive by ref, so a caller can feed
            /// several responses through in turn. This can create the engine's van record through
            /// EngineRecord. The ambulance is only considered if it already has a van. A van that
            /// is currently driven is skipped either way.
            /// </summary>
            public void EngineNear(float x, float z, float pad, SwingTraffic.Car skip, ref SwingTraffic.Car best, ref float bd)
            {
                if (!live)
                    return;
                var engine = _engine;
                if (engine != null && engine.root != null && !engine.gone && engine.spawned && engine.root.gameObject.activeInHierarchy)
                {
                    var van = EngineRecord(engine);
                    if (van != null && !van.driven)
                        EngineIn(van.AsCar(), engine.root, x, z, pad, skip, ref best, ref bd);
                }
                var amb = _amb;
                if (amb != null && amb.van != null && amb.root != null && !amb.gone && amb.root.gameObject.activeInHierarchy && !amb.van.driven)
                    EngineIn(amb.van.AsCar(), amb.root, x, z, pad, skip, ref best, ref bd);
            }

            /// <summary>
            /// Maps a root transform back to its van, checking the engine before the ambulance. A
            /// match counts only when the van has bodywork set. Any other root gives null.
            /// </summary>
            public SwingVan EngineAt(Transform root)
            {
                var tr = _engine;
                if (tr != null && tr.van != null && tr.van.bodywork && tr.van.root == root)
                    return tr.van;
                tr = _amb;
                if (tr == null || tr.van == null || !tr.van.bodywork || tr.van.root != root)
                    return null;
                return tr.van;
            }

            /// <summary>
            /// The engine is matched first, then the ambulance. It returns false for a null van, no
            /// match, or a truck already gone. Crew seated in that truck are put out and restarted
            /// from step 1. Ambulance crew are placed clear of the door, and engine crew are placed
            /// at it. Only losing the engine drops the line and may pack up the scene.
            /// </summary>
            public bool LetGo(SwingVan v)
            {
                var tr = _engine != null && _engine.van == v ? _engine : _amb != null && _amb.van == v ? _amb : null;
                if (v == null || tr == null || tr.van != v || tr.gone)
                    return false;
                bool amb = tr == _amb;
                foreach (var h in _hands)
                {
                    if (h.car != tr || !h.inCar || h.dead || h.c == null)
                        continue;
                    h.inCar = false;
                    h.doorDone = true;
                    // Door positions are converted with U into the civilian's units, the same
                    // conversion DrivableCruiser applies to root positions.
                    h.c.postPos = (amb ? ClearOfDoor(tr, v.AsCar(), h.door) : DoorAt(tr, h.door)) * U;
                    h.c.postFacing = DoorYaw(tr, h.door) * Mathf.Deg2Rad;
                    h.c.postBackAt = 0f;
                    h.marks.Clear();
                    h.step = 1;
                    h.since = _t;
                }
                DeadOut(tr);
                tr.gone = true;
                if (tr.siren != null)
                {
                    Destroy(tr.siren.gameObject);
                    tr.siren = null;
                }
                if (tr.motor != null)
                {
                    Destroy(tr.motor.gameObject);
                    tr.motor = null;
                }
                tr.motorClip = null;
                Glow(tr.flashA, tr.colA, false);
                Glow(tr.flashB, tr.colB, false);
                Glow(tr.flashC, tr.colC, false);
                Glow(tr.flashD, tr.colD, false);
                LitNote(tr, false);
                if (tr.light != null)
                    tr.light.enabled = false;
                if (amb)
                {
                    bool shut = false;
                    // Assumes the ambulance has at least four entries in open, openTo, shutAt and
                    // doors. The shut sound plays once, and only if some door stood more than 0.05
                    // open.
                    for (int i = 0; i < 4; i++)
                    {
                        shut |= tr.open[i] > 0.05f;
                        tr.open[i] = tr.openTo[i] = 0f;
                        tr.shutAt[i] = -1f;
                        if (tr.doors[i] != null)
                            SwingFidelityCar.SwingDoor(tr.doors[i], Quaternion.identity);
                    }
                    if (shut)
                        SwingSfx.Scene("car_door_shut", tr.root.position + Vector3.up, Quiet, 4f, 22000f);
                }
                // Passing true keeps the world pose, so the vehicle does not jump when it leaves
                // the scene's hierarchy.
                tr.root.SetParent(null, true);
                SwingReplay.Keep(tr.root);
                foreach (var mf in tr.root.GetComponentsInChildren<MeshFilter>(true))
                    _made.Remove(mf.sharedMesh);
                if (!amb)
                {
                    DropLine("he's taken the engine");
                    // Skipped while already packing, so a second loss cannot start PackUp twice.
                    if (!store && !_packing)
                        PackUp("he's taken the engine");
                }
                _blockersDirty = true;
                Debug.Log(Mark + (amb ? "he's taken the ambulance: its paramedics carry on without it" : "he's taken ENGINE 7"));
                return true;
            }

            /// <summary>
            /// Scans cruisers for the closest one the player could take. A truck is skipped if it
            /// is gone, hidden, loose, held, burning or wrecked. It is also skipped if tilted so
            /// root.up.y drops below 0.94, about 20 degrees. A moving truck counts while its speed
            /// is 0.35 or less. bd holds a squared distance.
            /// </summary>
            public void DrivableCruiser(Vector3 pSource, float reach, ref float bd, ref SwingTraffic.Car best)
            {
                if (!live)
                    return;
                for (int i = 0; i < _trucks.Count; i++)
                {
                    var tr = _trucks[i];
                    var car = tr.shell;
                    if (car == null || tr.root == null || tr.gone || !tr.spawned || !tr.root.gameObject.activeInHierarchy
                        || tr.loose || tr.burnt || tr.blown || SwingLooseCars.Holds(car) || SwingCarFire.Burning(car)
                        || SwingCarDamage.Dead_(car) || tr.root.up.y < 0.94f)
                        continue;
                    if (!tr.parked && tr.v > 0.35f)
                        continue;
                    var at = tr.root.position * U;
                    // Trucks more than 30 units above or below the source are ignored, so a car on
                    // another level cannot win on horizontal distance alone.
                    if (Mathf.Abs(at.y - pSource.y) > 30f)
                        continue;
                    float dx = at.x - pSource.x, dz = at.z - pSource.z;
                    float d2 = dx * dx + dz * dz;
                    // Compares squared horizontal distance. With reach 10, a truck at dx 6, dz 8
                    // gives 100 and is rejected because it is not under 100. One at dx 6, dz 7
                    // gives 85 and wins if 85 is below bd.
                    if (d2 < reach * reach && d2 < bd)
                    {
                        bd = d2;
                        best = car;
                    }
                }
            }

            /// <summary>
            /// Unlike Grabbed, this answers even while the response is not live. Trucks already
            /// taken by LetGoCruiser are gone from _trucks, so they no longer match.
            /// </summary>
            public bool Owns(SwingTraffic.Car car)
            {
                if (car == null)
                    return false;
                for (int i = 0; i < _trucks.Count; i++)
                {
                    if (_trucks[i].shell == car)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Returns true for any truck whose shell matches, even one gone or without a root.
            /// Unbake and Sync run only when the truck is still present.
            /// </summary>
            public bool Grabbed(SwingTraffic.Car car)
            {
                if (!live || car == null)
                    return false;
                for (int i = 0; i < _trucks.Count; i++)
                {
                    var tr = _trucks[i];
                    if (tr.shell != car)
                        continue;
                    if (tr.root != null && !tr.gone)
                    {
                        Unbake(tr);
                        Sync(tr);
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Hands the cruiser to the player. It looks the truck up by shell, puts out its crew
            /// and any seated body, closes the doors and silences the truck. It then gives the
            /// truck a collider and removes it from _trucks. Returns false if the response is not
            /// live, the car is null, or no truck with a root matches.
            /// </summary>
            public bool LetGoCruiser(SwingTraffic.Car car)
            {
                if (!live || car == null)
                    return false;
                Truck tr = null;
                for (int i = 0; i < _trucks.Count && tr == null; i++)
                {
                    if (_trucks[i].shell == car)
                        tr = _trucks[i];
                }
                if (tr == null || tr.root == null)
                    return false;
                // The kerb door is used for the truck's driver when that hand belongs to another
                // car: door 0 when KerbSide is positive, otherwise door 1.
                int kerbDoor = KerbSide(tr) > 0f ? 0 : 1;
                foreach (var h in _hands)
                {
                    if (h.car != tr && h != tr.wheel)
                        continue;
                    if (h.dead)
                        continue;
                    bool drivesAnother = false;
                    // A hand that is at the wheel of a different truck is left alone, so taking
                    // one car never pulls a driver out of another.
                    for (int k = 0; k < _trucks.Count && !drivesAnother; k++)
                        drivesAnother = _trucks[k] != tr && _trucks[k].wheel == h && _trucks[k].driverIn;
                    if (drivesAnother)
                        continue;
                    if (h.car == tr)
                    {
                        h.home = false;
                        // Crew walking home to this car lose that goal and start over from step 1
                        // with no marks.
                        if (h.homeward)
                        {
                            h.homeward = false;
                            h.back = 0;
                            h.step = 1;
                            h.marks.Clear();
                        }
                    }
                    if (h.inCar && h.c != null)
                    {
                        int door = h.car == tr ? h.door : kerbDoor;
                        h.inCar = false;
                        h.doorDone = true;
                        h.home = h.homeward = false;
                        h.back = 0;
                        h.c.postPos = ClearOfDoor(tr, car, door) * U;
                        h.c.postFacing = DoorYaw(tr, door) * Mathf.Deg2Rad;
                        h.c.postBackAt = 0f;
                        h.marks.Clear();
                        h.step = 1;
                        h.since = _t;
                    }
                }
                if (store)
                    TakenFromArrest(tr);
                DeadOut(tr);
                var seated = tr.seatBody;
                tr.seatBody = null;
                if (seated != null && !seated.Over)
                {
                    // The seated body is thrown out to the truck's left, taken as -root.right.
                    var side = -tr.root.right;
                    seated.Eject(SwingTrafficOccupants.OutOfTheSeat(car, seated, side), Vector3.zero, side, 20f, 7f);
                }
                tr.driverIn = false;
                tr.driverShown = false;
                tr.wheel = null;
                SwingFidelityCar.SetSeatedDriverVisible(car, false);
                SwingFidelityCar.SetSeatedPassengerVisible(car, false);
                SwingTrafficOccupants.UndressAvatar(SwingFidelityCar.SeatedDriverTransform(car));
                bool shut = false;
                // Doors 0 and 1 are front doors moved through SetFrontDoorOpen, with -1 for door 0
                // and 1 for door 1. Doors 2 and 3 swing back to identity when present.
                for (int n = 0; n < 4; n++)
                {
                    shut |= tr.open[n] > 0.05f;
                    tr.open[n] = tr.openTo[n] = 0f;
                    tr.shutAt[n] = -1f;
                    if (n < 2)
                        SwingFidelityCar.SetFrontDoorOpen(car, n == 0 ? -1f : 1f, 0f);
                    else if (tr.doors[n] != null)
                        SwingFidelityCar.SwingDoor(tr.doors[n], Quaternion.identity);
                }
                if (shut)
                    SwingSfx.Scene("car_door_shut", tr.root.position + Vector3.up, Quiet, 4f, 22000f);
                if (tr.siren != null)
                {
                    Destroy(tr.siren.gameObject);
                    tr.siren = null;
                }
                if (tr.motor != null)
                {
                    Destroy(tr.motor.gameObject);
                    tr.motor = null;
                }
                tr.motorClip = null;
                Glow(tr.flashA, tr.colA, false);
                Glow(tr.flashB, tr.colB, false);
                Glow(tr.flashC, tr.colC, false);
                Glow(tr.flashD, tr.colD, false);
                LitNote(tr, false);
                if (tr.light != null)
                    tr.light.enabled = false;
                // Added only if the truck has no collider yet. It is centred at half height so the
                // box spans from the root up to tr.tall.
                if (tr.col == null)
                {
                    tr.col = tr.root.gameObject.AddComponent<BoxCollider>();
                    tr.col.center = new Vector3(0f, tr.tall * 0.5f, 0f);
                    tr.col.size = new Vector3(tr.wid, tr.tall, tr.len);
                }
                tr.col.enabled = true;
                car.vel = car.speed = 0f;
                car.parked = true;
                car.struckT = 0f;
                // The baked set is read before Unbake is called. Meshes on baked objects stay in
                // _made, and all the others are removed.
                var baked = tr.baked;
                Unbake(tr);
                foreach (var mf in tr.root.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (baked == null || !baked.Contains(mf.gameObject))
                        _made.Remove(mf.sharedMesh);
                }
                tr.root.SetParent(null, true);
                SwingReplay.Keep(tr.root);
                tr.gone = true;
                tr.stuck = true;
                tr.stuckWhy = "he's taken it";
                tr.parked = true;
                tr.leaving = tr.reverse = tr.loose = false;
                tr.v = tr.lastV = 0f;
                // Dropping the truck here makes Owns, Grabbed and DrivableCruiser stop seeing it.
                // The _p1 and _p2 slots are cleared if they held it.
                _trucks.Remove(tr);
                if (_p1 == tr)
                    _p1 = null;
                if (_p2 == tr)
                    _p2 = null;
                if (!store && !fire && !_packing)
                    PackUp("he's taken their car");
                _blockersDirty = true;
                Debug.Log("[SWING] responders · he's taken " + tr.name + (seated != null ? ", its dead thrown out of it" : "") + ": the rest carry on without it");
                return true;
            }

            /// <summary>
            /// With no Motor, this returns a point 999 units below the origin instead of null.
            /// </summary>
            static Vector3 Me()
            {
                if (Motor == null)
                    return new Vector3(0f, -999f, 0f);
                return Motor.transform.position;
            }

            /// <summary>
            /// Reads as 0 whenever sound effects are disabled, so callers can scale by it without a
            /// separate check.
            /// </summary>
            float Vol
            {
                get { return SwingSfx.Enabled ? SwingSfx.Volume : 0f; }
            }

            /// <summary>
            /// Local x runs along _ax and local z along _az from _o. With _o (10,0,0), _ax (1,0,0)
            /// and _az (0,0,1), P(2,3) gives (12,0,3), and Loc((12,0,3)) gives (2,3) back. Loc
            /// undoes P only while both axes are unit length and perpendicular.
            /// </summary>
            Vector3 P(float x, float z)
            {
                return _o + _ax * x + _az * z;
            }

            /// <summary>
            /// Same point as P, passed through Ground.
            /// </summary>
            Vector3 Pg(float x, float z)
            {
                return Ground(P(x, z));
            }

            Vector2 Loc(Vector3 w)
            {
                var d = w - _o;
                return new Vector2(Vector3.Dot(d, _ax), Vector3.Dot(d, _az));
            }

            /// <summary>
            /// A local vector with squared length at or below 1e-6 cannot be normalized safely, so
            /// _az is returned instead.
            /// </summary>
            Vector3 DirW(Vector2 local)
            {
                var d = _ax * local.x + _az * local.y;
                return d.sqrMagnitude > 1e-6f ? d.normalized : _az;
            }
        }
    }
}
