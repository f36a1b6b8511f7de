/*
 * Runs army trucks built on SwingVan. Make builds a van, merges its child meshes into one mesh per
 * material, registers it with the van controller, replay and SwingArmy, and records a Truck entry
 * in a static list. A Runner component kept across scene loads calls Tick every frame. Tick steps
 * each Truck through driving along a path, resting pinned, unloading a unit's men, being taken by
 * the driver, catching fire, wrecking and blowing up, then culls headlight spots by distance to
 * the camera. Most public methods look the Truck up from its SwingVan by reference and do nothing
 * for a van not in the list. Clear and ClearUnseen destroy the trucks but keep those the driver is
 * in or, for ClearUnseen, those in view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {
public static class SwingArmyTrucks {
    /// <summary>
    /// Scale between path coordinates and the van's own coordinates: van.pos is the path point
    /// times U, and the root is placed at van.pos / U.
    /// </summary>
    private const float U = 6.76f;
    /// <summary>
    /// Only used as how far behind the root the door sound of Unload is placed.
    /// </summary>
    private const float Brake = 3.4f;
    /// <summary>
    /// Deceleration per second in Follow once the driver is dead, gentler than the 7 used for
    /// ordinary braking, so a driverless truck rolls on before it stops.
    /// </summary>
    private const float DeadBrake = 1.6f;
    /// <summary>
    /// Longest reach, in van coordinates, that a climbing man is sent in one go; Climb and
    /// StepClimbers cut longer reaches into steps of this length.
    /// </summary>
    private const float LegSu = 16.224f;
    /// <summary>
    /// Radius in world units of the blast in Blow, and of the area in which other trucks are
    /// knocked loose with falling force.
    /// </summary>
    private const float BlastRadius = 9f;
    /// <summary>
    /// Seconds after a blow during which Burn keeps feeding fire.
    /// </summary>
    private const float BurnFor = 16f;

    /// <summary>
    /// Transform of the Runner object; new vans are parented under it, and EnsureRunner fills it
    /// in.
    /// </summary>
    private static Transform _holder;
    /// <summary>
    /// Sum of the clamped frame times while trucks exist; drives the bar strobe phase and is passed
    /// to WriteTransform.
    /// </summary>
    private static float _clock;
    /// <summary>
    /// Time after which Tick runs Lights again; Show zeroes it so a newly shown truck has its spots
    /// sorted on the next frame.
    /// </summary>
    private static float _lightsAt;
    /// <summary>
    /// True while BarsReplay has posed the bar lamps, so the first frame after replay calls
    /// BarsBack to restore them.
    /// </summary>
    private static bool _barsPosed;
    /// <summary>
    /// One property block shared by every call to Emissive, cleared before each use.
    /// </summary>
    private static MaterialPropertyBlock _mpb;
    /// <summary>
    /// Set only while BakeWork runs; CabSwap then keeps more of the cab's own materials.
    /// </summary>
    private static bool _bakeWork;
    /// <summary>
    /// Built-in font and label material, made once by Letter and shared by every POLICE label.
    /// </summary>
    private static Font _font;
    private static Material _textMat;

    /// <summary>
    /// Men climbing out of a back whose progress StepWatch logs until the climb ends, is cut short
    /// or 30 s pass.
    /// </summary>
    private static readonly List<Watch> _watch = new List<Watch>(10);
    /// <summary>
    /// Every live truck and wreck. Order matters: Left lets earlier trucks claim a unit's waiting
    /// men first.
    /// </summary>
    private static readonly List<Truck> _trucks = new List<Truck>(4);
    /// <summary>
    /// Men whose post lies farther than LegSu from where they got out; StepClimbers walks them on
    /// in steps.
    /// </summary>
    private static readonly List<Climber> _climbers = new List<Climber>(10);
    /// <summary>
    /// Truck and lit-spot counts in the last cap log line of Lights; -1 forces the first log.
    /// </summary>
    private static int _saidShown = -1;
    private static int _saidLit = -1;
    /// <summary>
    /// Headlight spots to be ranked this pass and their squared distances to the camera, kept in
    /// step and sorted nearest first.
    /// </summary>
    private static readonly List<Light> _lamps = new List<Light>(8);
    private static readonly List<float> _lampD = new List<float>(8);
    /// <summary>
    /// Trucks kept through a clear because the driver is in them or can see them; they are no
    /// longer in _trucks and only StepKept handles them.
    /// </summary>
    private static readonly List<Truck> _kept = new List<Truck>(1);
    /// <summary>
    /// Lamp cap used by the last Lights pass; Tick reruns Lights early when LampCap returns
    /// something else.
    /// </summary>
    private static int _capSaid = -1;
    /// <summary>
    /// Names of direct children that are kept as their own renderers instead of being merged, so
    /// they can be tinted, hidden or shot out alone; KeepApart checks children of the root and of
    /// each door against this list.
    /// </summary>
    private static readonly string[] Apart = new string[] { "Headlamp", "Indicator", "TailLamp", "MarkerFront", "MarkerRear", "MirrorHead", "Bumper", "RearBumper", "Stack", "BarRed", "BarBlue", "BarCentre", "BarPlinth", "Windscreen", "DoorGlass", "DoorWindow" };

    private static void Log(string s) {
        Debug.Log("[SWING] army · truck · " + s);
    }

    private static string Name(Truck t) {
        return "T" + t.n.ToString();
    }

    /// <summary>
    /// Linear search by reference; gives null for a null van or one not in _trucks, for example
    /// after a clear.
    /// </summary>
    private static Truck Of(SwingVan v) {
        if (v == null)
            return null;
        for (int i = 0; i < _trucks.Count; i++) {
            if (ReferenceEquals(_trucks[i].v, v))
                return _trucks[i];
        }
        return null;
    }

    /// <summary>
    /// Picks the label number. It is 1 to 4 if the truck stands within 0.75 of a yard spot: indexes
    /// 0 and 1 come from YardTruck, 2 and 3 from YardTruckStart. Otherwise it is the count plus
    /// one. It then steps up past numbers in use, up to 8 times. Example: made at spot index 2
    /// gives 3; if a T3 exists it becomes 4, or 5 if T4 exists too.
    /// </summary>
    private static int Number(Vector3 at) {
        int number = 0;
        // The number == 0 test stops the scan at the first matching spot.
        for (int i = 0; i < 4 && number == 0; i++) {
            Vector3 spot;
            float yaw;
            bool found = i < 2 ? SwingDam.YardTruck(i, out spot, out yaw) : SwingDam.YardTruckStart(i, out spot, out yaw);
            if (found && Flat(spot - at) < 0.75f)
                number = i + 1;
        }
        if (number == 0)
            number = _trucks.Count + 1;
        for (int tries = 0; tries < 8; tries++) {
            bool taken = false;
            for (int i = 0; i < _trucks.Count; i++) {
                if (_trucks[i].n == number)
                    taken = true;
            }
            if (!taken)
                break;
            number++;
        }
        return number;
    }

    /// <summary>
    /// Seconds of gathered flame before a truck catches: the rules value unless it is infinite, in
    /// which case 1.5.
    /// </summary>
    private static float LitAfter {
        get { return !float.IsInfinity(SwingArmyRules.TruckLitAfter) ? SwingArmyRules.TruckLitAfter : 1.5f; }
    }

    /// <summary>
    /// Seconds from catching fire to blowing up: the rules value unless it is infinite, in which
    /// case 1.5.
    /// </summary>
    private static float BlowsAfter {
        get { return !float.IsInfinity(SwingArmyRules.WreckBlowsAfter) ? SwingArmyRules.WreckBlowsAfter : 1.5f; }
    }

    /// <summary>
    /// Builds one truck: a Swat-model van under the runner, placed at (at.x, at.z) scaled by U on
    /// the street surface and facing yaw degrees. Its meshes are baked, police get POLICE labels,
    /// and a box collider is added before registering. The truck starts hidden, with speed zero and
    /// state dead; Show must reveal it. Any exception is logged and gives null.
    /// </summary>
    public static SwingVan Make(bool police, int id, Vector3 at, float yaw) {
        try {
            EnsureRunner();
            SwingVan van = SwingVan.Create(_holder, police ? SwingVan.Kind.Police : SwingVan.Kind.Villain, id, new List<SwingOpponent>(0), null, SwingVan.Model.Swat);
            if (van == null || van.root == null) {
                Debug.LogError("[SWING] army · truck · a truck could not be made (SwingVan.Create gave nothing)");
                return null;
            }
            // The paint string only appears in the log: police, or a hero colour chosen by whether
            // id is 0.
            Truck truck = new Truck { v = van, n = Number(at), police = police, paint = police ? "police" : id == 0 ? "hero charcoal" : "hero oxblood" };
            van.root.name = "ArmyTruck_T" + truck.n.ToString() + "~nomerge";
            // The street height is sampled in van coordinates, so x and z are scaled by U first.
            float ground = SwingCityBoxes.StreetSurfaceHeightAt(at.x * U, at.z * U);
            van.pos = new Vector3(at.x * U, ground, at.z * U);
            van.yaw = yaw * Mathf.Deg2Rad;
            van.speed = 0f;
            van.root.SetPositionAndRotation(van.pos / U, Quaternion.Euler(0f, yaw, 0f));
            // alongZ holds when the heading is within 30 degrees of the z axis (|sin yaw| below
            // 0.5), and dir is +1 when it points toward +z. Example: yaw 180 gives sin 0 and cos
            // -1, so alongZ is true and dir is -1.
            van.alongZ = Mathf.Abs(Mathf.Sin(van.yaw)) < 0.5f;
            van.dir = Mathf.Cos(van.yaw) >= 0f ? 1f : -1f;
            // Step rewrites state every frame while the van is not driven, to parked or dead
            // depending on Offered.
            van.state = "dead";
            van.initialized = true;
            van.taken = true;
            van.driven = false;
            van.army = true;
            // A rules value of zero or less leaves the hit points SwingVan.Create gave.
            if (SwingArmyRules.TruckHp > 0f) {
                van.maxHp = SwingArmyRules.TruckHp;
                van.hp = van.maxHp;
            }
            // Pin snaps the truck back to this rest pose whenever it drifts while parked.
            truck.rest = van.pos;
            truck.restYaw = van.yaw;
            int renderers = Bake(truck);
            if (police)
                renderers += Letter(truck);
            van.Bodywork(null);
            BoxCollider box = van.root.gameObject.AddComponent<BoxCollider>();
            // Box in root-local units. Its centre height is also the blast centre height in Blow,
            // and its height and length are the ones Burn spreads fire over.
            box.center = new Vector3(0f, 1.5236686f, -0.3402367f);
            box.size = new Vector3(2.1893492f, 3.0473373f, 6.1242604f);
            _trucks.Add(truck);
            SwingReplay.Keep(van.root);
            SwingVanController.Register(van);
            SwingArmy.AddTruck(van);
            // Step only upkeeps state and the wrecked flag until Show turns the truck on.
            van.SetVisible(false);
            Log(string.Format("{0} made ({1}), {2} renderers, {3:0} hit points, at ({4:0.0}, {5:0.0}) facing {6:0}", Name(truck), truck.paint, renderers, van.hp, at.x, at.z, Mathf.Repeat(yaw, 360f)));
            return van;
        } catch (Exception e) {
            Debug.LogError("[SWING] army · truck · a truck could not be made: " + e);
            return null;
        }
    }

    /// <summary>
    /// Turning off silences lights, loops and the bar. Turning on pins a parked truck to its rest
    /// pose. Unless wrecked, it also switches on the headlights, gathers their Light components for
    /// Lights and attaches an idle loop. Police trucks also get a siren when outside the yard or
    /// driving, and T1 alone gets a bar point light. A sunk truck, or a call that repeats the
    /// current state, changes nothing.
    /// </summary>
    public static void Show(SwingVan truck, bool on) {
        try {
            Truck t = Of(truck);
            if (t == null || truck.root == null || t.sunk || t.shown == on)
                return;
            t.shown = on;
            truck.SetVisible(on);
            if (!on) {
                Quiet(t);
                return;
            }
            // A truck being driven in, or knocked loose, stays where it is.
            if (!t.driving && !truck.loose)
                Pin(t);
            if (!t.down) {
                SwingFidelityCar.VanLights(truck, true);
                Transform heads = truck.root.Find("vanHeadlights");
                t.spots = heads != null ? heads.GetComponentsInChildren<Light>(true) : null;
                if (t.engine == null)
                    t.engine = SwingSfx.AttachLoop("car_eng_idle", truck.root, 5f);
                if (t.police) {
                    // In the yard a parked police truck stays silent; Drive adds the siren when it
                    // sets off.
                    if (t.siren == null && (SwingArmy.Room != "yard" || t.driving))
                        t.siren = SwingSfx.AttachLoop("siren_police", truck.root, 14f);
                    if (t.n == 1 && t.bar == null)
                        t.bar = BarLight(truck.root);
                }
            }
            // Forces Lights on the next Tick so the new spots are ranked against the cap.
            _lightsAt = 0f;
            Log(Name(t) + " shown" + (t.police ? (t.siren != null ? ", bar and siren" : ", bar") : ""));
        } catch (Exception e) {
            Debug.LogError("[SWING] army · truck · Show threw: " + e);
        }
    }

    /// <summary>
    /// Starts the truck along path, given in unscaled coordinates with at least two points, at up
    /// to speed per second, ending facing endYaw degrees. When unit and most are both given, that
    /// many of the unit's men ride in the back. Wrecks, trucks the driver has taken, loose trucks,
    /// and paths whose flat length is under 0.1 are refused with a log line.
    /// </summary>
    public static void Drive(SwingVan truck, IList<Vector3> path, float speed, float endYaw, int unit = -1, int most = 0) {
        try {
            Truck t = Of(truck);
            if (t == null || truck.root == null)
                return;
            if (t.down || t.his || truck.loose || !truck.initialized || path == null || path.Count < 2) {
                Log(Name(t) + " not driven (" + (t.down ? "a wreck" : t.his ? "his now" : truck.loose ? "knocked loose" : path == null || path.Count < 2 ? "no path" : "gone") + ")");
                return;
            }
            // A new load resets put and lost, so men lost on an earlier run do not count against
            // this one.
            if (unit >= 0 && most > 0) {
                t.unit = unit;
                t.most = most;
                t.put = 0;
                t.lost = 0;
                t.carrying = true;
            }
            // The path is copied, so the caller may reuse its list. cum[i] is the flat distance
            // from path[0] to path[i], height ignored. Example: points (0,0,0), (3,0,4) and
            // (3,0,10) give cum 0, 5, 11.
            t.path = new List<Vector3>(path);
            t.cum = new float[t.path.Count];
            for (int i = 1; i < t.path.Count; i++)
                t.cum[i] = t.cum[i - 1] + Flat(t.path[i] - t.path[i - 1]);
            float length = t.cum[t.cum.Length - 1];
            if (length < 0.1f) {
                Log(Name(t) + " not driven (its path has no length)");
                t.path = null;
                return;
            }
            t.s = 0f;
            t.spd = 0f;
            // At least 1 per second, so a zero or negative speed still moves the truck.
            t.maxSpd = Mathf.Max(1f, speed);
            t.endYaw = endYaw;
            t.driving = true;
            t.settle = 0f;
            // The truck jumps to the path start facing along it; only x and z of pos are set here.
            Vector3 heading = Tangent(t, 0f);
            truck.pos.x = t.path[0].x * U;
            truck.pos.z = t.path[0].z * U;
            truck.yaw = Mathf.Atan2(heading.x, heading.z);
            truck.speed = 0f;
            truck.WriteTransform(0f, _clock);
            // Non-police trucks sound a horn as they set off; police add their siren if Show left
            // it off in the yard.
            if (t.shown && !t.police)
                SwingSfx.Scene("air_horn", truck.root.position + Vector3.up * 2f, 1f, 14f, 22000f);
            if (t.shown && t.police && t.siren == null)
                t.siren = SwingSfx.AttachLoop("siren_police", truck.root, 14f);
            Log(string.Format("{0} driving in ({1:0} m at {2:0.0} m/s)", Name(t), length, t.maxSpd) + (t.carrying ? string.Format(", {0} men of {1} in its back", Left(t), SwingArmy.UnitName(t.unit) ?? "unit " + t.unit.ToString()) : ""));
        } catch (Exception e) {
            Debug.LogError("[SWING] army · truck · Drive threw: " + e);
        }
    }

    /// <summary>
    /// True only while following a path; arriving, stopping without a driver, being struck loose,
    /// being taken or being wrecked all end it.
    /// </summary>
    public static bool Driving(SwingVan truck) {
        Truck t = Of(truck);
        return t != null && t.driving && !t.down;
    }

    /// <summary>
    /// Opens the back doors and starts sending out men of unit, up to most in all; StepUnload paces
    /// them. A repeat call for the same unit while unloading is ignored. A call for another unit,
    /// or when nothing was carried, restarts the put and lost counts.
    /// </summary>
    public static void Unload(SwingVan truck, int unit, int most) {
        try {
            Truck t = Of(truck);
            if (t == null || t.down || unit < 0 || most <= 0)
                return;
            if (t.his) {
                Log(Name(t) + " doors: not opened, it is his now (its men come on as the yard has them)");
                return;
            }
            if (t.unloading && t.unit == unit)
                return;
            if (!t.carrying || t.unit != unit) {
                t.lost = 0;
                t.put = 0;
            }
            t.unit = unit;
            t.most = most;
            t.unloading = true;
            t.carrying = true;
            t.doorT = 0f;
            // The first man leaves 0.65 s after the doors start to open; StepUnload spaces later
            // men 0.48 s apart.
            t.nextAt = Time.time + 0.65f;
            if (truck.root != null)
                SwingSfx.Scene("van_doors", truck.root.position - truck.root.forward * Brake + Vector3.up, 1f, 8f, 22000f);
            Log(string.Format("{0} doors: {1} men of {2} to come out", Name(t), Mathf.Max(0, Mathf.Min(most - t.put - t.lost, WaitingIn(unit))), SwingArmy.UnitName(unit) ?? "unit " + unit.ToString()) + (t.lost > 0 ? string.Format(" ({0} killed in the back on the way)", t.lost) : ""));
        } catch (Exception e) {
            Debug.LogError("[SWING] army · truck · Unload threw: " + e);
        }
    }

    /// <summary>
    /// Men still to come out during an unload: what is left of most after those put out and lost,
    /// capped by the unit's slots still Waiting. Example: most 6, put 2, lost 1 and 5 waiting gives
    /// 3.
    /// </summary>
    public static int Aboard(SwingVan truck) {
        Truck t = Of(truck);
        if (t == null || t.down || t.his || !t.unloading)
            return 0;
        return Mathf.Max(0, Mathf.Min(t.most - t.put - t.lost, WaitingIn(t.unit)));
    }

    public static int Riding(SwingVan truck) {
        Truck t = Of(truck);
        if (t != null && !t.down && !t.his)
            return Left(t);
        return 0;
    }

    /// <summary>
    /// Men riding in this back. The unit's waiting slots are first reduced by what each earlier
    /// truck in _trucks still carries for the same unit. The result is the smaller of this truck's
    /// own remainder and what is left, clamped to 0..5. Example: two trucks with 4 each and 6
    /// waiting: the first gets 4, the second min(4, 6 - 4) = 2.
    /// </summary>
    private static int Left(Truck t) {
        if (!t.carrying || t.unit < 0)
            return 0;
        int inBack = t.most - t.put - t.lost;
        if (inBack <= 0)
            return 0;
        int waiting = WaitingIn(t.unit);
        // The loop stops on reaching this truck, so only trucks before it in the list are counted.
        for (int i = 0; i < _trucks.Count && !ReferenceEquals(_trucks[i], t); i++) {
            Truck other = _trucks[i];
            if (other.carrying && !other.down && !other.his && other.unit == t.unit)
                waiting -= Mathf.Max(0, other.most - other.put - other.lost);
        }
        return Mathf.Clamp(Mathf.Min(inBack, waiting), 0, 5);
    }

    /// <summary>
    /// Counts one man killed in the back and marks one waiting man of the unit as fallen. The cause
    /// is the army's current cause, or the wreck cause once the truck is down.
    /// </summary>
    public static void RiderDied(SwingVan truck) {
        Truck t = Of(truck);
        if (t == null || !t.carrying || t.unit < 0)
            return;
        t.lost++;
        string cause = !t.down ? SwingArmy.Cause ?? "in the back" : t.downCause ?? "wreck";
        int fell = SwingArmy.WaitingFell(t.unit, 1, cause);
        Log(string.Format("{0} a man killed in its back ({1}){2}; {3} still aboard", Name(t), cause, fell == 0 ? ": no man of its unit was waiting" : "", Left(t)));
    }

    public static string NameOf(SwingVan truck) {
        Truck t = Of(truck);
        return t == null ? "an army truck" : Name(t);
    }

    /// <summary>
    /// The carried unit's look when a unit is set. Otherwise a helmeted crew, or SWAT for a police
    /// van.
    /// </summary>
    public static SwingArmyBodies.Look LookOf(SwingVan truck) {
        Truck t = Of(truck);
        if (t != null && t.unit >= 0)
            return SwingArmy.LookOf(t.unit);
        if (truck == null || truck.kind != SwingVan.Kind.Police)
            return SwingArmyBodies.Look.CrewHelmet;
        return SwingArmyBodies.Look.Swat;
    }

    /// <summary>
    /// Decides whether Step marks the van parked or dead. It is never parked when wrecked, blown,
    /// sunk, hidden or still moving loose. It is always parked once it is his, or when the army is
    /// inactive or has nobody left. Otherwise it is parked only when at rest, not unloading and
    /// empty.
    /// </summary>
    private static bool Offered(Truck t) {
        SwingVan van = t.v;
        if (t.down || t.blown || t.sunk || !t.shown || van.wrecked || !van.initialized || van.root == null)
            return false;
        if (van.loose && van.rest < 0.5f)
            return false;
        if (t.his)
            return true;
        if (!SwingArmy.Active || SwingArmy.Left == 0)
            return true;
        return !t.driving && !t.unloading && Left(t) == 0;
    }

    /// <summary>
    /// Runs when the driver first gets in. The beat and the load are dropped, the loops and bar
    /// light are destroyed, and the bar lamps dim. Nothing in this class sets his back to false.
    /// </summary>
    private static void Taken(Truck t) {
        t.his = true;
        // Only read for the log line, to note the yard going on without this truck.
        bool atBeat = t.driving || t.unloading;
        t.driving = false;
        t.unloading = false;
        t.carrying = false;
        t.settle = 0f;
        t.wasLoose = false;
        if (t.siren != null) {
            UnityEngine.Object.Destroy(t.siren.gameObject);
            t.siren = null;
        }
        if (t.engine != null) {
            UnityEngine.Object.Destroy(t.engine.gameObject);
            t.engine = null;
        }
        if (t.bar != null) {
            UnityEngine.Object.Destroy(t.bar.gameObject);
            t.bar = null;
        }
        Bar(t, false, false);
        Log(Name(t) + " taken: his now" + (atBeat ? " (it was at its beat: the yard goes on without it)" : ""));
    }

    /// <summary>
    /// When the driver leaves, the place he left it becomes the rest pose, so Step pins it there
    /// instead of pulling it back to its old slot.
    /// </summary>
    private static void GotOut(Truck t) {
        SwingVan van = t.v;
        t.rest = van.pos;
        t.restYaw = van.yaw;
        t.settle = 0f;
        if (!van.loose)
            Pin(t);
        Log(string.Format("{0} left where he got out, at ({1:0.0}, {2:0.0})", Name(t), van.pos.x / U, van.pos.z / U));
    }

    /// <summary>
    /// Once set, Follow brakes with DeadBrake to a stop wherever the truck is; a repeat call does
    /// nothing.
    /// </summary>
    public static void DriverDead(SwingVan truck) {
        Truck t = Of(truck);
        if (t == null || t.noDriver)
            return;
        t.noDriver = true;
        Log(Name(t) + " its driver shot dead at the wheel" + (t.driving ? string.Format(": it rolls to a stop short of its slot ({0:0.0} m/s)", t.spd) : ""));
    }

    /// <summary>
    /// Stamps a moment of flame contact. Step grows the flame total while stamps are under 0.35 s
    /// old, and the truck catches once the total reaches LitAfter.
    /// </summary>
    public static void Flame(SwingVan truck) {
        Truck t = Of(truck);
        if (t != null && !t.blown)
            t.flameAt = Time.time;
    }

    public static void Clear() {
        ClearThem(false);
    }

    public static void ClearUnseen() {
        ClearThem(true);
    }

    /// <summary>
    /// In the hierarchy and not out of sight; the root position is scaled by U for the sight test.
    /// </summary>
    private static bool Seen(Truck t) {
        return t != null && t.v != null && t.v.root != null && t.v.root.gameObject.activeInHierarchy && !SwingBystanders.OutOfSight(t.v.root.position * U, 2.6f);
    }

    /// <summary>
    /// Empties the truck list. Trucks kept from an earlier clear are struck unless the driver is in
    /// them, or, when unseen is true, they are still in view. Each current truck the driver is in,
    /// if neither wrecked nor blown, is handed over as owned and kept; with unseen, trucks in view
    /// are kept too. The rest are destroyed, and every per-frame list and log counter is reset.
    /// </summary>
    private static void ClearThem(bool unseen) {
        int count = _trucks.Count;
        int kept = 0;
        // Walked backwards so RemoveAt does not skip entries.
        for (int i = _kept.Count - 1; i >= 0; i--) {
            if (HeDrives(_kept[i].v))
                continue;
            if (!unseen || !Seen(_kept[i])) {
                Strike(_kept[i]);
                _kept.RemoveAt(i);
            }
        }
        for (int i = 0; i < _trucks.Count; i++) {
            Truck t = _trucks[i];
            // Each truck is guarded alone, so one failure does not stop the others from being
            // cleared.
            try {
                if (HeDrives(t.v) && !t.down && !t.blown) {
                    Keep(t);
                    kept++;
                    continue;
                }
                if (unseen && Seen(t)) {
                    Keep(t);
                    kept++;
                    continue;
                }
                Strike(t);
            } catch (Exception e) {
                Debug.LogError("[SWING] army · truck · Clear threw on one: " + e);
            }
        }
        // Kept trucks now live only in _kept, so Step no longer runs on them.
        _trucks.Clear();
        _climbers.Clear();
        _watch.Clear();
        _lamps.Clear();
        _lampD.Clear();
        _saidShown = -1;
        _saidLit = -1;
        if (count > 0)
            Log(string.Format("cleared: {0} trucks and wrecks destroyed, off the van list", count - kept) + (kept > 0 ? string.Format("; {0} he is driving kept, his", kept) : ""));
    }

    /// <summary>
    /// Unregisters the van, and if its object still exists, silences it, forgets its damage and
    /// gore, marks it uninitialized and destroys it. Then it releases the meshes baked for it and
    /// destroys the materials listed in mats.
    /// </summary>
    private static void Strike(Truck t) {
        SwingVanController.Unregister(t.v);
        if (t.v != null && t.v.root != null) {
            Quiet(t);
            try {
                SwingCarDamage.Forget(t.v.AsCar());
                SwingCarGore.ClearCar(t.v.root);
            } catch (Exception e) {
                Debug.LogException(e);
            }
            t.v.initialized = false;
            UnityEngine.Object.Destroy(t.v.root.gameObject);
        }
        for (int i = 0; i < t.meshes.Count; i++)
            SwingFidelityCar.Release(t.meshes[i]);
        for (int i = 0; i < t.mats.Count; i++) {
            if (t.mats[i] != null)
                UnityEngine.Object.Destroy(t.mats[i]);
        }
    }

    private static bool HeDrives(SwingVan v) {
        return v != null && v.driven && SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car != null && ReferenceEquals(SwingDriver.Instance.Car.truck, v);
    }

    /// <summary>
    /// Hands the van to the controller as owned, destroys the siren, engine loop and bar light, and
    /// moves the truck into _kept.
    /// </summary>
    private static void Keep(Truck t) {
        SwingVanController.ArmyToOwned(t.v);
        if (t.siren != null) {
            UnityEngine.Object.Destroy(t.siren.gameObject);
            t.siren = null;
        }
        if (t.engine != null) {
            UnityEngine.Object.Destroy(t.engine.gameObject);
            t.engine = null;
        }
        if (t.bar != null) {
            UnityEngine.Object.Destroy(t.bar.gameObject);
            t.bar = null;
        }
        _kept.Add(t);
        Log(Name(t) + " kept as the army goes: he is driving it, or can see it");
    }

    /// <summary>
    /// Drops kept trucks whose van object is gone. A kept truck the driver has left is destroyed
    /// once the camera is 300 or more away (squared 90000) and a point above it is hidden from
    /// view.
    /// </summary>
    private static void StepKept() {
        for (int i = _kept.Count - 1; i >= 0; i--) {
            Truck t = _kept[i];
            SwingVan van = t.v;
            if (van == null || van.root == null) {
                Strike(t);
                _kept.RemoveAt(i);
            } else if (!van.driven) {
                Camera cam = Camera.main;
                if (cam == null)
                    continue;
                if ((cam.transform.position - van.root.position).sqrMagnitude >= 90000f && SwingBystanders.HiddenFromView(van.pos + Vector3.up * 8f)) {
                    Log(Name(t) + " (kept) put away: he left it, and it is far off and out of his sight");
                    Strike(t);
                    _kept.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Runs at subsystem registration when play starts, so no static state from an earlier run
    /// carries over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Fresh() {
        _trucks.Clear();
        _climbers.Clear();
        _watch.Clear();
        _lamps.Clear();
        _lampD.Clear();
        _kept.Clear();
        _holder = null;
        _clock = 0f;
        _lightsAt = 0f;
        _barsPosed = false;
        _saidShown = -1;
        _saidLit = -1;
        _capSaid = -1;
        _font = null;
        _textMat = null;
        _mpb = null;
    }

    /// <summary>
    /// Finds or makes the single Runner object. It is kept across scene loads, parents every van
    /// and calls Tick.
    /// </summary>
    private static void EnsureRunner() {
        if (_holder != null)
            return;
        Runner runner = UnityEngine.Object.FindFirstObjectByType<Runner>();
        if (runner != null) {
            _holder = runner.transform;
            return;
        }
        GameObject go = new GameObject("~SwingArmyTrucks");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<Runner>();
        _holder = go.transform;
    }

    /// <summary>
    /// Per-frame order: kept trucks, each truck's Step, bar lamps for replay, climb logging and
    /// climbers. Lights runs every 0.25 s, or sooner when the lamp cap changes. The frame time is
    /// capped at 0.1 s, so one long frame moves a driving truck at most 0.1 s worth along its path.
    /// </summary>
    private static void Tick() {
        if (_kept.Count > 0)
            StepKept();
        // With no trucks and no climbers, only kept trucks are handled; the clock stops and the
        // watch list is dropped.
        if (_trucks.Count == 0 && _climbers.Count == 0) {
            _watch.Clear();
            return;
        }
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        float now = Time.time;
        _clock += dt;
        for (int i = 0; i < _trucks.Count; i++)
            Step(_trucks[i], dt, now);
        // During replay the bars follow the recorded on/off notes; the first frame after replay
        // puts them back.
        if (SwingReplay.Replaying)
            BarsReplay();
        else if (_barsPosed)
            BarsBack();
        StepWatch(now);
        StepClimbers();
        if (now >= _lightsAt) {
            _lightsAt = now + 0.25f;
            Lights();
            return;
        }
        if (_capSaid >= 0 && _capSaid != LampCap())
            Lights();
    }

    /// <summary>
    /// Headlight spots allowed on at once, taken from the options, with 4 on WebGL players and 6
    /// elsewhere passed in as the fallback.
    /// </summary>
    private static int LampCap() {
        return SwingArmyOptions.TruckLampsOr(Application.platform == RuntimePlatform.WebGLPlayer ? 4 : 6);
    }

    /// <summary>
    /// One truck's frame. Upkeep of state and the wrecked flag runs even while hidden. Shown trucks
    /// then go through driver changes, sinking, loose tracking and throw checks, and wreck on
    /// outside damage. They follow the path or hold at rest, unload, cut the siren in the yard,
    /// strobe the bar, and build flame until they catch, blow and burn.
    /// </summary>
    private static void Step(Truck t, float dt, float now) {
        SwingVan van = t.v;
        if (van == null || van.root == null)
            return;
        van.taken = true;
        if (!van.driven)
            van.state = Offered(t) ? "parked" : "dead";
        if (t.down)
            van.wrecked = true;
        if (!t.shown)
            return;
        // inHis follows whether the driver is in. Getting in calls Taken once, and getting out
        // moves the rest pose through GotOut.
        if (van.driven && !t.inHis) {
            t.inHis = true;
            if (!t.his)
                Taken(t);
        } else if (!van.driven && t.inHis) {
            t.inHis = false;
            GotOut(t);
        }
        // A shown van that loses its initialized flag counts as sunk: it is marked blown so Blow
        // never runs, then wrecked.
        if (!van.initialized) {
            if (!t.sunk) {
                t.sunk = true;
                t.blown = true;
                Down(t, "thrown into the sea", now);
            }
            return;
        }
        // On the first loose frame the start point is stored and peak reset; peak then keeps the
        // greatest height above the street.
        if (van.loose) {
            if (!t.wasLoose) {
                t.wasLoose = true;
                t.looseFrom = van.pos;
                t.peak = 0f;
                if (t.driving) {
                    t.driving = false;
                    Log(Name(t) + " struck on its way in: it stays where it comes to rest");
                }
            }
            t.peak = Mathf.Max(t.peak, van.pos.y - SwingCityBoxes.StreetSurfaceHeightAt(van.pos.x, van.pos.z));
        }
        // A van wrecked elsewhere is downed as a blast if a nearby blow knocked it loose
        // (chained), otherwise as a bolt.
        if (!t.down && van.wrecked)
            Down(t, t.chained ? "blast" : "bolt", now);
        // Once a loose van's rest goes above 0.5, the truck is downed as thrown if it ended more
        // than 40.56 flat from where it came loose or rose more than 16.9 above the street, both
        // in van coordinates.
        if (!t.down && van.loose && van.rest > 0.5f) {
            float dx = van.pos.x - t.looseFrom.x;
            float dz = van.pos.z - t.looseFrom.z;
            if (Mathf.Sqrt(dx * dx + dz * dz) > 40.56f || t.peak > 16.900002f) {
                van.hp = 0f;
                Down(t, "thrown", now);
            }
        }
        // Only a truck on its path that is not loose, not wrecked and not driven follows the path;
        // an undriven truck that is not loose is held at rest.
        if (t.driving && !van.loose && !t.down && !van.driven) {
            Follow(t, dt);
        } else if (!van.loose && !van.driven) {
            // For settle seconds after stopping, the rest pose is written through WriteTransform.
            // After that, a drift over 0.1 in position (squared 0.01) or 0.05 degrees in yaw is
            // snapped back with Pin.
            if (t.settle > 0f) {
                t.settle -= dt;
                van.pos.x = t.rest.x;
                van.pos.z = t.rest.z;
                van.yaw = t.restYaw;
                van.speed = 0f;
                van.WriteTransform(dt, _clock);
            } else if ((van.pos - t.rest).sqrMagnitude > 0.01f || Mathf.Abs(Mathf.DeltaAngle(van.yaw * Mathf.Rad2Deg, t.restYaw * Mathf.Rad2Deg)) > 0.05f) {
                Pin(t);
            }
        }
        if (t.unloading)
            StepUnload(t, dt, now);
        if (t.siren != null && !t.driving && SwingArmy.Room == "yard") {
            UnityEngine.Object.Destroy(t.siren.gameObject);
            t.siren = null;
            Log(Name(t) + " siren cut");
        }
        // Bars strobe only on live police trucks not taken; each on/off change is noted for
        // replay, but not during replay.
        bool lit = t.police && !t.down && !t.his;
        if (!SwingReplay.Replaying) {
            LitNote(t, lit, now);
            if (lit)
                Strobe(t);
        }
        // The flame total rises by dt while Flame stamps are fresh and falls at half that rate
        // after. Example at 60 frames a second: 1.5 s of steady contact reaches a LitAfter of 1.5.
        // Car-fire burning is also checked every 8th frame, staggered by truck number.
        if (!t.blown) {
            if (now - t.flameAt < 0.35f)
                t.flame += dt;
            else if (t.flame > 0f)
                t.flame = Mathf.Max(0f, t.flame - dt * 0.5f);
            if (!t.alight && (t.flame >= LitAfter || Time.frameCount % 8 == t.n % 8 && SwingCarFire.Burning(van.AsCar())))
                Alight(t, now);
            // blowAt stays infinite until Alight sets it.
            if (now >= t.blowAt)
                Blow(t, now);
        } else if (now < t.burnUntil) {
            Burn(t, now, dt);
        }
    }

    /// <summary>
    /// Sets rest x, z and yaw at zero speed and y from the street surface, writing y back into
    /// rest, then moves the root directly.
    /// </summary>
    private static void Pin(Truck t) {
        SwingVan van = t.v;
        van.pos.x = t.rest.x;
        van.pos.z = t.rest.z;
        van.yaw = t.restYaw;
        van.speed = 0f;
        van.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(van.pos.x, van.pos.z);
        t.rest.y = van.pos.y;
        van.root.SetPositionAndRotation(van.pos / U, Quaternion.Euler(0f, van.yaw * Mathf.Rad2Deg, 0f));
    }

    private static float Flat(Vector3 d) {
        return Mathf.Sqrt(d.x * d.x + d.z * d.z);
    }

    /// <summary>
    /// Point at flat distance s along the path, clamped to the ends. Otherwise a binary search over
    /// cum finds the segment with cum[lo] &lt;= s &lt; cum[hi] and interpolates on it. Example: cum
    /// 0, 5, 11 and s 8 give lo 1 and hi 2, halfway between path[1] and path[2].
    /// </summary>
    private static Vector3 Along(Truck t, float s) {
        List<Vector3> path = t.path;
        float[] cum = t.cum;
        int count = path.Count;
        if (s <= 0f)
            return path[0];
        if (s >= cum[count - 1])
            return path[count - 1];
        int lo = 0;
        int hi = count - 1;
        while (hi - lo > 1) {
            int mid = (lo + hi) >> 1;
            if (cum[mid] <= s)
                lo = mid;
            else
                hi = mid;
        }
        // The 1e-05 floor keeps a zero-length segment from repeated points from dividing by zero.
        return Vector3.Lerp(path[lo], path[hi], (s - cum[lo]) / Mathf.Max(1e-05f, cum[hi] - cum[lo]));
    }

    /// <summary>
    /// Heading at s from the chord between points 0.9 before and 0.9 after, clamped to the path and
    /// flattened. When that chord is near zero, the heading of endYaw is used.
    /// </summary>
    private static Vector3 Tangent(Truck t, float s) {
        float length = t.cum[t.cum.Length - 1];
        Vector3 d = Along(t, Mathf.Min(length, s + 0.9f)) - Along(t, Mathf.Max(0f, s - 0.9f));
        d.y = 0f;
        if (d.sqrMagnitude < 1e-06f) {
            float yaw = t.endYaw * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        }
        return d.normalized;
    }

    /// <summary>
    /// Advances the truck along its path. want is the smaller of maxSpd and sqrt(6.8 * togo) +
    /// 0.35, so the truck eases off near the end and keeps a 0.35 creep. Example: 5 to go gives
    /// sqrt(34) + 0.35, about 6.18.
    /// </summary>
    private static void Follow(Truck t, float dt) {
        SwingVan van = t.v;
        float length = t.cum[t.cum.Length - 1];
        float togo = Mathf.Max(0f, length - t.s);
        float want = Mathf.Min(t.maxSpd, Mathf.Sqrt(6.8f * togo) + 0.35f);
        // Bends over 10 degrees within the next 5 cut want linearly, down to 2.4 at 55 degrees or
        // more. Example: a 32.5-degree bend gives the midpoint between maxSpd and 2.4.
        float bend = Vector3.Angle(Tangent(t, t.s), Tangent(t, Mathf.Min(length, t.s + 5f)));
        if (bend > 10f)
            want = Mathf.Min(want, Mathf.Lerp(t.maxSpd, 2.4f, Mathf.InverseLerp(10f, 55f, bend)));
        if (t.noDriver)
            want = 0f;
        // Speeds up at 2.6 per second each second and brakes at 7, or at DeadBrake with nobody at
        // the wheel.
        t.spd = Mathf.MoveTowards(t.spd, want, (want > t.spd ? 2.6f : t.noDriver ? DeadBrake : 7f) * dt);
        t.s = Mathf.Min(length, t.s + t.spd * dt);
        togo = length - t.s;
        Vector3 at = Along(t, t.s);
        Vector3 heading = Tangent(t, t.s);
        float yaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
        // Over the last 1.2 the heading blends toward endYaw and reaches it at the end.
        if (togo < 1.2f)
            yaw = Mathf.LerpAngle(yaw, t.endYaw, 1f - togo / 1.2f);
        van.pos.x = at.x * U;
        van.pos.z = at.z * U;
        van.yaw = yaw * Mathf.Deg2Rad;
        van.speed = t.spd * U;
        van.WriteTransform(dt, _clock);
        // Engine pitch rises from 1 to 1.55 as speed reaches 8.
        if (t.engine != null)
            t.engine.pitch = 1f + 0.55f * Mathf.Clamp01(t.spd / 8f);
        // A driverless truck that has stopped before the end rests where it stopped, facing its
        // last heading.
        if (t.noDriver && t.spd <= 0.01f && togo > 0.02f) {
            t.driving = false;
            t.spd = 0f;
            t.settle = 1.2f;
            t.rest = van.pos;
            t.restYaw = van.yaw;
            van.speed = 0f;
            if (t.engine != null)
                t.engine.pitch = 1f;
            Log(string.Format("{0} stopped {1:0.0} m short of its slot, nobody at its wheel", Name(t), togo));
            return;
        }
        // Arrival is within 0.02 of the end; the rest yaw is endYaw exactly, and the position is
        // wherever the truck ended.
        if (togo > 0.02f)
            return;
        t.driving = false;
        t.spd = 0f;
        t.settle = 1.2f;
        t.rest = van.pos;
        t.restYaw = t.endYaw * Mathf.Deg2Rad;
        van.speed = 0f;
        if (t.engine != null)
            t.engine.pitch = 1f;
        SwingSfx.Scene("van_pull_up", van.root.position + Vector3.up, 1f, 10f, 22000f);
        Log(Name(t) + " stopped at its slot");
    }

    private static int WaitingIn(int unit) {
        IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
        int waiting = 0;
        for (int i = 0; i < slots.Count; i++) {
            if (slots[i].unit == unit && slots[i].state == SwingArmy.State.Waiting)
                waiting++;
        }
        return waiting;
    }

    /// <summary>
    /// One frame of an unload. It waits while the truck is loose and moving, and opens both doors
    /// over about 0.55 s to 1.32. It ends once most men are put out or lost, or the unit has nobody
    /// waiting. Otherwise, every 0.48 s, it asks SwingArmy for the next man, climbs him out and
    /// starts watching his climb.
    /// </summary>
    private static void StepUnload(Truck t, float dt, float now) {
        SwingVan van = t.v;
        if (t.down) {
            t.unloading = false;
            return;
        }
        if (van.loose && van.rest < 0.5f) {
            if (!t.saidLoose) {
                t.saidLoose = true;
                Log(string.Format("{0} doors: waiting, the truck is loose and not at rest ({1} men aboard)", Name(t), Mathf.Max(0, Mathf.Min(t.most - t.put - t.lost, WaitingIn(t.unit)))));
            }
            // Pushes the next man to at least 0.3 s after the truck settles.
            t.nextAt = Mathf.Max(t.nextAt, now + 0.3f);
            return;
        }
        t.doorT += dt;
        float open = Mathf.Min(1.32f, t.doorT * 2.4f);
        van.SetDoors(open, open);
        if (t.put + t.lost >= t.most || WaitingIn(t.unit) == 0) {
            t.unloading = false;
            t.carrying = false;
            Log(string.Format("{0} doors: {1} out, nobody left aboard", Name(t), t.put));
            return;
        }
        if (now < t.nextAt)
            return;
        SwingOpponent man = SwingArmy.ManNext(t.unit, true, false, true);
        // No man given yet: try again 0.48 s later.
        if (man == null) {
            t.nextAt = now + 0.48f;
            return;
        }
        t.nextAt = now + 0.48f;
        // idx is the man's order out of this back, taken before put counts him.
        Climb(t, man, t.put);
        t.put++;
        Log(string.Format("{0} doors: man {1} of {2} out", Name(t), t.put, t.most));
        string who = string.Format("{0} man {1}", Name(t), t.put);
        _watch.Add(new Watch { o = man, who = who, at = now });
        Log(string.Format("{0}: climb out starts, {1:0.00} m over the ground ({2} up, {3} places still kept)", who, Over(man), SwingArmy.Up, SwingArmy.Reserved));
    }

    /// <summary>
    /// Sends man o from the back toward his slot's point, scaled into van coordinates, or toward
    /// his anchor if he has no slot, on the street. If that post is farther than LegSu from his
    /// street point, his dismount spot is cut to LegSu along the way and he joins _climbers to walk
    /// on.
    /// </summary>
    private static void Climb(Truck t, SwingOpponent o, int idx) {
        SwingArmy.Slot slot = SwingArmy.SlotOf(o);
        Vector3 post = slot != null ? slot.at * U : o.anchor;
        post.y = SwingCityBoxes.StreetSurfaceHeightAt(post.x, post.z);
        SwingVanController.ArmyRiderOut(t.v, o);
        SwingVanController.DismountTo(t.v, o, idx, post);
        Vector3 reach = post - o.dmStreet;
        reach.y = 0f;
        float distance = reach.magnitude;
        if (distance > LegSu) {
            Vector3 spot = o.dmStreet + reach / distance * LegSu;
            spot.y = SwingCityBoxes.StreetSurfaceHeightAt(spot.x, spot.z);
            o.dmSpot = spot;
            _climbers.Add(new Climber { o = o, post = post });
        }
    }

    /// <summary>
    /// Height of the man's anchor above the street, in world units.
    /// </summary>
    private static float Over(SwingOpponent o) {
        return (o.anchor.y - SwingCityBoxes.StreetSurfaceHeightAt(o.anchor.x, o.anchor.z)) / U;
    }

    /// <summary>
    /// Logs each watched climb once when it ends or is cut short and then drops it. A climb still
    /// going after 3 s gets one warning, and after 30 s it is dropped quietly.
    /// </summary>
    private static void StepWatch(float now) {
        for (int i = _watch.Count - 1; i >= 0; i--) {
            Watch w = _watch[i];
            SwingOpponent o = w.o;
            if (o == null || o.Dead || o.populationDisabled || o.corpseRemoved || SwingArmy.SlotOf(o) == null) {
                Log(string.Format("{0}: climb cut short after {1:0.0} s ({2})", w.who, now - w.at, o == null ? "gone" : o.Dead ? "dead" : "his body taken"));
                _watch.RemoveAt(i);
            } else if (!o.dismount || o.state != "stand") {
                Log(string.Format("{0}: climb out ends after {1:0.00} s, {2:0.00} m over the ground", w.who, now - w.at, Over(o)) + (o.state != "stand" ? " (" + o.state + ")" : ""));
                _watch.RemoveAt(i);
            } else if (!w.late && now - w.at > 3f) {
                w.late = true;
                Log(string.Format("{0}: climb NOT ended after 3 s (dismountT {1:0.00}, state {2}, {3:0.00} m over the ground)", w.who, o.dismountT, o.state, Over(o)));
            } else if (now - w.at > 30f) {
                _watch.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Climbers who die, leave the stand state, lose their pin or lose their slot are dropped at
    /// once. Once a climber's dismount is over, he is sent another LegSu at most toward his post,
    /// and dropped when within 1.352 of it.
    /// </summary>
    private static void StepClimbers() {
        for (int i = _climbers.Count - 1; i >= 0; i--) {
            Climber c = _climbers[i];
            SwingOpponent o = c.o;
            if (o == null || o.Dead || o.populationDisabled || o.state != "stand" || !o.armyPin || SwingArmy.SlotOf(o) == null) {
                _climbers.RemoveAt(i);
            } else if (!o.dismount) {
                Vector3 reach = c.post - o.anchor;
                reach.y = 0f;
                float distance = reach.magnitude;
                if (distance < 1.3520001f)
                    _climbers.RemoveAt(i);
                else
                    SwingVanController.DismountOn(o, distance > LegSu ? o.anchor + reach / distance * LegSu : c.post);
            }
        }
    }

    /// <summary>
    /// Catches fire once: tells SwingArmy, heats the car fully, and sets the blow time to
    /// BlowsAfter from now unless an earlier time is already set.
    /// </summary>
    private static void Alight(Truck t, float now) {
        if (t.alight || t.blown)
            return;
        t.alight = true;
        try {
            SwingArmy.TruckAlight(t.v);
        } catch (Exception e) {
            Debug.LogException(e);
        }
        try {
            SwingCarFire.Heat(t.v.AsCar(), 1f, true);
        } catch (Exception e) {
            Debug.LogException(e);
        }
        t.blowAt = Mathf.Min(t.blowAt, now + BlowsAfter);
        if (!t.down)
            Log(Name(t) + " alight (flame)");
    }

    /// <summary>
    /// Marks the truck sunk and blown, so Show and Lights skip it and Blow never runs, then wrecks
    /// it.
    /// </summary>
    public static void LaserGone(SwingVan truck) {
        Truck t = Of(truck);
        if (t == null || t.down)
            return;
        t.sunk = true;
        t.blown = true;
        try {
            Down(t, "cut in two by the beam", Time.time);
        } catch (Exception e) {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Wrecks once: hp zero, path and unload stopped, lights and loops off, and it is set alight
    /// unless already blown. ArmyRidersDie gets the first chance to kill the riders; anyone Left
    /// still counts afterward is marked fallen with SwingArmy under cause. dead is how far lost
    /// rose.
    /// </summary>
    private static void Down(Truck t, string cause, float now) {
        if (t.down)
            return;
        t.down = true;
        SwingVan van = t.v;
        van.wrecked = true;
        van.hp = 0f;
        t.downCause = cause;
        // Counted before carrying is cleared, since Left gives 0 once it is false.
        int aboard = Left(t);
        t.driving = false;
        t.unloading = false;
        Quiet(t);
        // Catching here sets blowAt, so a wreck that has not blown explodes BlowsAfter later.
        if (!t.blown)
            Alight(t, now);
        int dead = 0;
        if (aboard > 0) {
            int lostBefore = t.lost;
            try {
                SwingVanController.ArmyRidersDie(van);
            } catch (Exception e) {
                Debug.LogException(e);
            }
            int still = Left(t);
            if (still > 0)
                t.lost += SwingArmy.WaitingFell(t.unit, still, cause);
            dead = t.lost - lostBefore;
        }
        t.carrying = false;
        Log(Name(t) + " wrecked (" + cause + ")" + (aboard > 0 ? string.Format(", {0} of the {1} men in its back dead where they sat", dead, aboard) : ""));
        try {
            SwingArmy.TruckDown(van);
        } catch (Exception e) {
            Debug.LogError("[SWING] army · truck · TruckDown threw: " + e);
        }
    }

    /// <summary>
    /// Explodes once. The truck is wrecked if it is not already, the driver is ejected, and the
    /// body is charred. A blast and a fire burst go off at the body centre under cause blast, and
    /// the van is thrown loose with random spin and lift. Other shown, undriven trucks within
    /// BlastRadius are knocked loose with force falling off linearly. Burning then runs for
    /// BurnFor.
    /// </summary>
    private static void Blow(Truck t, float now) {
        if (t.blown)
            return;
        t.blown = true;
        SwingVan van = t.v;
        if (!t.down)
            Down(t, "fire", now);
        // With the van gone, uninitialized or inactive, only the flags change.
        if (van.root == null || !van.initialized || !van.root.gameObject.activeSelf)
            return;
        Vector3 centre = van.root.position + van.root.up * 1.5236686f;
        if (HeDrives(van))
            SwingDriver.Instance.Eject();
        try {
            SwingCarFire.Forget(van.AsCar());
        } catch (Exception e) {
            Debug.LogException(e);
        }
        Char(t);
        try {
            SwingVanController.CharAboard(van);
        } catch (Exception e) {
            Debug.LogException(e);
        }
        // The army cause is blast during the fireball and is restored in finally even if it
        // throws.
        string cause = SwingArmy.Cause;
        SwingArmy.Cause = "blast";
        try {
            SwingAircraft.Detonate(centre, BlastRadius, false, "car_explode");
            SwingFire.Burst(centre, Vector3.up, 45, BlastRadius, true, false);
        } catch (Exception e) {
            Debug.LogError("[SWING] army · truck · the fireball threw: " + e);
        } finally {
            SwingArmy.Cause = cause;
        }
        van.GoLoose(UnityEngine.Random.Range(-1f, 1f) * 40f, UnityEngine.Random.Range(-1f, 1f) * 40f, UnityEngine.Random.Range(-2f, 2f), 999f, 0f, true);
        van.lv.y += UnityEngine.Random.Range(4.5f, 6.5f) * U;
        van.avx += UnityEngine.Random.Range(-1f, 1f) * 1.6f;
        van.avz += UnityEngine.Random.Range(-1f, 1f) * 1.2f;
        van.wrecked = true;
        for (int i = 0; i < _trucks.Count; i++) {
            Truck other = _trucks[i];
            if (ReferenceEquals(other, t) || other.blown || !other.shown || other.v == null || other.v.root == null || !other.v.initialized || other.v.driven)
                continue;
            Vector3 away = other.v.root.position - van.root.position;
            away.y = 0f;
            float distance = away.magnitude;
            if (distance > BlastRadius)
                continue;
            // Example: a truck 3 away gets force 2/3, so a push of about 173 along the line
            // between them.
            float force = 1f - distance / BlastRadius;
            // Trucks at the same spot are pushed along +z.
            away = distance > 0.01f ? away / distance : Vector3.forward;
            // chained makes the later wreck of that truck log as a blast.
            other.chained = true;
            other.v.GoLoose(away.x * 260f * force, away.z * 260f * force, UnityEngine.Random.Range(-2f, 2f) * force, 999f, 60f * force, true);
        }
        t.burnUntil = now + BurnFor;
        Log(Name(t) + " blew");
    }

    /// <summary>
    /// Gives every tracked renderer the charred material, if there is one, with its property block
    /// cleared, and notes each change for replay before and after. Bar lamps skip the block notes.
    /// Labels are ghosted for replay and destroyed, and charAt records when for BarsReplay.
    /// </summary>
    private static void Char(Truck t) {
        Material charred = SwingFire.Charred;
        for (int i = 0; i < t.rends.Count; i++) {
            Renderer r = t.rends[i];
            if (r == null)
                continue;
            bool barLamp = IsBarLamp(t, r);
            if (!barLamp)
                SwingReplay.NoteBlock(r, true);
            SwingReplay.NoteMaterials(r, true);
            r.SetPropertyBlock(null);
            if (charred != null)
                r.sharedMaterial = charred;
            if (!barLamp)
                SwingReplay.NoteBlock(r, false);
            SwingReplay.NoteMaterials(r, false);
        }
        t.charAt = Time.time;
        for (int i = 0; i < t.labels.Count; i++) {
            if (t.labels[i] != null) {
                SwingReplay.Touch(t.labels[i].transform);
                SwingReplay.Ghost(t.labels[i]);
                UnityEngine.Object.Destroy(t.labels[i]);
            }
        }
        t.labels.Clear();
    }

    /// <summary>
    /// Runs only within 70 of the camera (squared 4900). It feeds fire at three points along the
    /// body at half height and adds haze. Heat falls from 1 to 0.35 over BurnFor; example: halfway
    /// gives 0.675.
    /// </summary>
    private static void Burn(Truck t, float now, float dt) {
        Transform root = t.v.root;
        if (root == null || !root.gameObject.activeSelf)
            return;
        Camera cam = Camera.main;
        if (cam != null && (cam.transform.position - root.position).sqrMagnitude > 4900f)
            return;
        float heat = Mathf.Clamp01((t.burnUntil - now) / BurnFor);
        heat = Mathf.Lerp(0.35f, 1f, heat);
        float height = 3.0473373f;
        float length = 6.1242604f;
        // Feeds sit at -0.3, 0 and +0.3 of the body length from the root.
        for (int i = -1; i <= 1; i++)
            SwingFluidFire.Feed(root.position + root.up * (height * 0.5f) + root.forward * (i * length * 0.3f), 0.8f * heat, 1.15f, 5.2f * heat, 1.4f, 0.6f);
        SwingFire.Haze(root.position + Vector3.up * (0.6f + heat), 0.8f + heat * 1.6f, 5f + 5f * heat, dt);
    }

    /// <summary>
    /// Headlights off, spots forgotten, engine, siren and bar light destroyed, and bar lamps
    /// dimmed.
    /// </summary>
    private static void Quiet(Truck t) {
        SwingVan van = t.v;
        if (van != null && van.root != null)
            SwingFidelityCar.VanLights(van, false);
        t.spots = null;
        if (t.engine != null) {
            UnityEngine.Object.Destroy(t.engine.gameObject);
            t.engine = null;
        }
        if (t.siren != null) {
            UnityEngine.Object.Destroy(t.siren.gameObject);
            t.siren = null;
        }
        if (t.bar != null) {
            UnityEngine.Object.Destroy(t.bar.gameObject);
            t.bar = null;
        }
        Bar(t, false, false);
    }

    /// <summary>
    /// Each lamp is full colour when on and 0.06 of it when off.
    /// </summary>
    private static void Bar(Truck t, bool red, bool blue) {
        if (t.barReds != null) {
            for (int i = 0; i < t.barReds.Length; i++)
                Emissive(t.barReds[i], new Color(1f, 0.165f, 0.235f), red ? 1f : 0.06f);
        }
        if (t.barBlues != null) {
            for (int i = 0; i < t.barBlues.Length; i++)
                Emissive(t.barBlues[i], new Color(0.165f, 0.424f, 1f), blue ? 1f : 0.06f);
        }
    }

    /// <summary>
    /// True only when the truck has at least one bar lamp and every one is disabled; a truck with
    /// no bar lamps is never shot out.
    /// </summary>
    private static bool BarShotOut(Truck t) {
        bool any = false;
        if (t.barReds != null) {
            for (int i = 0; i < t.barReds.Length; i++) {
                Renderer r = t.barReds[i];
                if (r == null)
                    continue;
                any = true;
                if (r.enabled)
                    return false;
            }
        }
        if (t.barBlues != null) {
            for (int i = 0; i < t.barBlues.Length; i++) {
                Renderer r = t.barBlues[i];
                if (r == null)
                    continue;
                any = true;
                if (r.enabled)
                    return false;
            }
        }
        return any;
    }

    /// <summary>
    /// Picks the headlamp on the beam's side by its local x and reports whether that lamp's
    /// renderer is disabled.
    /// </summary>
    private static bool LensGone(Truck t, Light beam) {
        if (beam == null || t.v.root == null)
            return false;
        Renderer lens = t.v.root.InverseTransformPoint(beam.transform.position).x < 0f ? t.headL : t.headR;
        return lens != null && !lens.enabled;
    }

    /// <summary>
    /// A red point light above the cab, placed in van coordinates scaled by U; it starts dark, and
    /// Strobe sets its intensity.
    /// </summary>
    private static Light BarLight(Transform root) {
        GameObject go = new GameObject("armyBarLight");
        go.transform.SetParent(root, false);
        go.transform.localPosition = new Vector3(0f, 19.5f, 7f) / U;
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 16f;
        light.intensity = 0f;
        light.shadows = LightShadows.None;
        light.color = new Color(1f, 0.2f, 0.25f);
        return light;
    }

    /// <summary>
    /// Two short flashes per cycle: on for phase below 0.1 and between 0.17 and 0.27.
    /// </summary>
    private static float Stab(float w) {
        return w < 0.1f || (w > 0.17f && w < 0.27f) ? 1f : 0f;
    }

    /// <summary>
    /// The phase runs at 1.55 cycles a second, offset by 0.23 per truck number, and blue uses the
    /// phase half a cycle on. Example: phase 0.55 turns red off, and blue's 0.05 turns it on.
    /// </summary>
    private static void Strobe(Truck t) {
        float phase = (_clock * 1.55f + t.n * 0.23f) % 1f;
        bool red = Stab(phase) > 0f;
        bool blue = Stab(phase < 0.5f ? phase + 0.5f : phase - 0.5f) > 0f;
        Bar(t, red, blue);
        if (t.bar != null) {
            // The bar light scales with night and goes dark when both colours are off or every bar
            // lamp is shot out.
            t.bar.intensity = (red || blue) && !BarShotOut(t) ? 2.6f * Mathf.Clamp01(SwingTimeOfDay.LampNight + 0.25f) : 0f;
            if (red)
                t.bar.color = new Color(1f, 0.16f, 0.22f);
            else if (blue)
                t.bar.color = new Color(0.2f, 0.42f, 1f);
        }
    }

    /// <summary>
    /// Records each change of the lit state with its time for replay, and the first note is only
    /// made when it turns on. Beyond two notes, one old note is dropped per change once the second
    /// is over 200 s old. The dropped note is older than the one that still decides the state at
    /// that time.
    /// </summary>
    private static void LitNote(Truck t, bool on, float now) {
        int count = t.litAt.Count;
        if (count > 0 ? t.litOn[count - 1] == on : !on)
            return;
        if (count > 2 && t.litAt[1] < now - 200f) {
            t.litAt.RemoveAt(0);
            t.litOn.RemoveAt(0);
        }
        t.litAt.Add(now);
        t.litOn.Add(on);
    }

    private static bool IsBarLamp(Truck t, Renderer r) {
        return t.barReds != null && Array.IndexOf(t.barReds, r) >= 0 || t.barBlues != null && Array.IndexOf(t.barBlues, r) >= 0;
    }

    /// <summary>
    /// For the replay pose time, each truck's bar state is the last note at or before it. Lit bars
    /// strobe with the clock shifted back by the gap between now and the pose. Charred bars lose
    /// their blocks once the pose is past charAt.
    /// </summary>
    private static void BarsReplay() {
        _barsPosed = true;
        float pose = SwingReplay.PoseTime;
        float clock = _clock + (pose - Time.time);
        for (int i = 0; i < _trucks.Count; i++) {
            Truck t = _trucks[i];
            if (t.litAt.Count == 0 || t.v == null || t.v.root == null)
                continue;
            bool on = false;
            for (int j = 0; j < t.litAt.Count && t.litAt[j] <= pose; j++)
                on = t.litOn[j];
            if (on) {
                float phase = Mathf.Repeat(clock * 1.55f + t.n * 0.23f, 1f);
                Bar(t, Stab(phase) > 0f, Stab(Mathf.Repeat(phase + 0.5f, 1f)) > 0f);
            } else if (t.charAt >= 0f && pose >= t.charAt) {
                BarBlack(t);
            } else {
                Bar(t, false, false);
            }
        }
    }

    /// <summary>
    /// Restores after replay: charred bars stay blockless, and bars last noted off are dimmed; lit
    /// ones are set by the next Strobe.
    /// </summary>
    private static void BarsBack() {
        _barsPosed = false;
        for (int i = 0; i < _trucks.Count; i++) {
            Truck t = _trucks[i];
            if (t.litAt.Count == 0)
                continue;
            if (t.charAt >= 0f)
                BarBlack(t);
            else if (!t.litOn[t.litOn.Count - 1])
                Bar(t, false, false);
        }
    }

    /// <summary>
    /// Removes the bar blocks so the charred material shows with no glow.
    /// </summary>
    private static void BarBlack(Truck t) {
        if (t.barReds != null) {
            for (int i = 0; i < t.barReds.Length; i++) {
                if (t.barReds[i] != null)
                    t.barReds[i].SetPropertyBlock(null);
            }
        }
        if (t.barBlues != null) {
            for (int i = 0; i < t.barBlues.Length; i++) {
                if (t.barBlues[i] != null)
                    t.barBlues[i].SetPropertyBlock(null);
            }
        }
    }

    /// <summary>
    /// Sets only the emission colour through the shared block, scaled by k.
    /// </summary>
    private static void Emissive(Renderer r, Color c, float k) {
        if (r == null)
            return;
        if (_mpb == null)
            _mpb = new MaterialPropertyBlock();
        _mpb.Clear();
        _mpb.SetColor("_EmissionColor", c * k);
        r.SetPropertyBlock(_mpb);
    }

    /// <summary>
    /// Sets the bar light on within 85 of the camera (squared 7225) unless wrecked or shot out.
    /// Spots with a broken lens are turned off. Spots of a truck the driver is in are turned on and
    /// left out of the cap. All other spots are insertion-sorted by distance, and only the nearest
    /// cap are on. It logs when the counts change.
    /// </summary>
    private static void Lights() {
        Camera cam = Camera.main;
        Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
        _lamps.Clear();
        _lampD.Clear();
        int shown = 0;
        for (int i = 0; i < _trucks.Count; i++) {
            Truck t = _trucks[i];
            if (!t.shown || t.sunk)
                continue;
            shown++;
            if (t.bar != null)
                t.bar.enabled = !t.down && (t.bar.transform.position - eye).sqrMagnitude < 7225f && !BarShotOut(t);
            if (t.down || t.spots == null)
                continue;
            for (int j = 0; j < t.spots.Length; j++) {
                Light spot = t.spots[j];
                if (spot == null)
                    continue;
                if (spot.shadows != LightShadows.None)
                    spot.shadows = LightShadows.None;
                bool gone = LensGone(t, spot);
                if (gone || t.inHis) {
                    // Turns a spot on, or off when its lens is gone, and touches it only when that
                    // changes.
                    if (spot.gameObject.activeSelf == gone)
                        spot.gameObject.SetActive(!gone);
                } else {
                    float distSq = (spot.transform.position - eye).sqrMagnitude;
                    int at = _lamps.Count;
                    // Walking back from the end keeps the lists sorted, and equal distances keep
                    // their order.
                    while (at > 0 && _lampD[at - 1] > distSq)
                        at--;
                    _lamps.Insert(at, spot);
                    _lampD.Insert(at, distSq);
                }
            }
        }
        int lit = 0;
        int cap = LampCap();
        _capSaid = cap;
        for (int i = 0; i < _lamps.Count; i++) {
            bool on = i < cap;
            GameObject go = _lamps[i].gameObject;
            if (go.activeSelf != on)
                go.SetActive(on);
            if (on)
                lit++;
        }
        // Logs only on a change, and not while no trucks have ever been shown.
        if ((shown != _saidShown || lit != _saidLit) && (shown > 0 || _saidShown > 0)) {
            _saidShown = shown;
            _saidLit = lit;
            Debug.Log(string.Format("[SWING] army · cap · trucks: {0}, spots lit {1} of {2} (cap {3})", shown, lit, _lamps.Count, cap));
        }
    }

    /// <summary>
    /// Runs the bake for a van outside the truck list, with cab materials kept, and adds the merged
    /// meshes and gathered materials to the caller's lists. The temporary Truck is not stored.
    /// </summary>
    public static int BakeWork(SwingVan v, List<Mesh> meshes, List<Material> mats) {
        Truck t = new Truck { v = v };
        _bakeWork = true;
        int count;
        try {
            count = Bake(t);
        } finally {
            _bakeWork = false;
        }
        meshes.AddRange(t.meshes);
        mats.AddRange(t.mats);
        return count;
    }

    /// <summary>
    /// Merges the van's child renderers into one mesh per material under each part: the root, each
    /// back door, each cab door, the grille and push bar groups, the cab and the bay. Apart
    /// children, unreadable meshes and the merged objects are kept, and every other child of those
    /// parts is destroyed. Returns the count of renderers left to draw, kept ones included.
    /// </summary>
    private static int Bake(Truck t) {
        SwingVan van = t.v;
        Transform root = van.root;
        Transform cab = root.Find("CabInside");
        Transform bay = root.Find("Bay");
        Transform doorL = van.DoorL;
        Transform doorR = van.DoorR;
        Transform cabDoorL = root.Find("CabDoorL");
        Transform cabDoorR = root.Find("CabDoorR");
        Material dark = null;
        Material wall = null;
        Material steel = null;
        Material head = null;
        // dark and wall take the last matching material found; body-type materials are collected
        // into mats.
        foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true)) {
            Material m = mr.sharedMaterial;
            if (m == null)
                continue;
            string name = m.name;
            if (name.StartsWith("VanDark"))
                dark = m;
            else if (name.StartsWith("TruckWall"))
                wall = m;
            else if (name == "TruckSteel")
                steel = m;
            else if (name == "TruckHead")
                head = m;
            if ((name.StartsWith("VanBody") || name.StartsWith("VanDark") || name.StartsWith("TruckFaded")) && !t.mats.Contains(m))
                t.mats.Add(m);
        }
        HashSet<Transform> keep = new HashSet<Transform>();
        // Grille and push bar pieces are grouped first so each group can be baked on its own.
        Transform grille = Gather(root, "Grille", n => n == "Grille" || n == "GrilleBar");
        Transform push = Gather(root, "PushBar", n => n.StartsWith("PushBar"));

        // Maps a material to the one it is merged under; null drops that submesh.
        Material Swap(Material m) {
            string name = m.name;
            if (name == "TruckAid" || name == "TruckAidRed")
                return null;
            if ((name == "TruckChassis" || name == "TruckHelmet" || name == "TruckShield") && dark != null)
                return dark;
            if (name.StartsWith("TruckRib") && wall != null)
                return wall;
            if (name == "TruckTread" && steel != null)
                return steel;
            if (name == "TruckLamp" && head != null)
                return head;
            return m;
        }

        // Lets the root bake skip everything under a part that gets its own bake.
        bool InPart(Transform tr) {
            return cab != null && tr.IsChildOf(cab)
                || doorL != null && tr.IsChildOf(doorL)
                || doorR != null && tr.IsChildOf(doorR)
                || bay != null && tr.IsChildOf(bay)
                || grille != null && tr.IsChildOf(grille)
                || push != null && tr.IsChildOf(push)
                || cabDoorL != null && tr.IsChildOf(cabDoorL)
                || cabDoorR != null && tr.IsChildOf(cabDoorR);
        }

        Material CabDoorSwap(Material m) {
            return dark != null && (m.name == "TruckLiner" || m.name == "TruckSeat") ? dark : Swap(m);
        }

        // Normally every cab material becomes dark, except gauge and tree, which are dropped.
        // Under BakeWork, gauge and liner keep their own material.
        Material CabSwap(Material m) {
            if (!_bakeWork)
                return m.name == "TruckGauge" || m.name == "TruckTree" ? null : dark;
            if (m.name == "TruckGauge" || m.name == "TruckLiner")
                return m;
            return m.name == "TruckTree" ? null : dark;
        }

        // KeepApart runs first so its children are in keep before BakeUnder passes over them.
        int count = KeepApart(t, root, keep);
        if (doorL != null)
            count += KeepApart(t, doorL, keep);
        if (doorR != null)
            count += KeepApart(t, doorR, keep);
        if (cabDoorL != null)
            count += KeepApart(t, cabDoorL, keep);
        if (cabDoorR != null)
            count += KeepApart(t, cabDoorR, keep);
        count += BakeUnder(t, root, InPart, Swap, keep);
        if (doorL != null)
            count += BakeUnder(t, doorL, null, Swap, keep);
        if (doorR != null)
            count += BakeUnder(t, doorR, null, Swap, keep);
        foreach (Transform hinge in new Transform[] { cabDoorL, cabDoorR }) {
            if (hinge == null)
                continue;
            count += BakeUnder(t, hinge, null, CabDoorSwap, keep);
            // Hinges are added to keep so the root strip does not destroy them.
            StripBaked(hinge, keep);
            keep.Add(hinge);
        }
        foreach (Transform part in new Transform[] { grille, push }) {
            if (part == null)
                continue;
            count += BakeUnder(t, part, null, Swap, keep);
            keep.Add(part);
        }
        // The cab is only baked when a dark material exists; otherwise it stays out of keep and
        // the root strip destroys it.
        if (cab != null && dark != null) {
            int from = t.rends.Count;
            count += BakeUnder(t, cab, null, CabSwap, keep);
            // Interior pieces cast no shadow.
            for (int i = from; i < t.rends.Count; i++) {
                if (t.rends[i] != null)
                    t.rends[i].shadowCastingMode = ShadowCastingMode.Off;
            }
            keep.Add(cab);
        }
        if (bay != null) {
            int from = t.rends.Count;
            count += BakeUnder(t, bay, null, Swap, keep);
            for (int i = from; i < t.rends.Count; i++) {
                if (t.rends[i] != null)
                    t.rends[i].shadowCastingMode = ShadowCastingMode.Off;
            }
            keep.Add(bay);
        }
        // Doors are spared by passing them as a and b; Unity defers the destroys to the end of the
        // frame.
        Strip(root, keep, doorL, doorR);
        if (doorL != null)
            Strip(doorL, keep, null, null);
        if (doorR != null)
            Strip(doorR, keep, null, null);
        if (cab != null && keep.Contains(cab))
            Strip(cab, keep, null, null);
        if (bay != null && keep.Contains(bay))
            Strip(bay, keep, null, null);
        if (grille != null)
            Strip(grille, keep, null, null);
        if (push != null)
            Strip(push, keep, null, null);
        return count;
    }

    /// <summary>
    /// Keeps direct children named in Apart that have a MeshRenderer unmerged and tracked; only
    /// body, dark and rubber materials cast shadows. Bar lamps are gathered by colour, and
    /// headlamps are set left or right by local x. barReds and barBlues are replaced only by a call
    /// that finds some.
    /// </summary>
    private static int KeepApart(Truck t, Transform under, HashSet<Transform> keep) {
        int count = 0;
        List<Renderer> reds = new List<Renderer>(3);
        List<Renderer> blues = new List<Renderer>(3);
        for (int i = 0; i < under.childCount; i++) {
            Transform child = under.GetChild(i);
            if (Array.IndexOf(Apart, child.name) < 0)
                continue;
            MeshRenderer mr = child.GetComponent<MeshRenderer>();
            if (mr == null)
                continue;
            Material m = mr.sharedMaterial;
            string matName = m != null ? m.name : "";
            mr.shadowCastingMode = matName.StartsWith("VanBody") || matName.StartsWith("VanDark") || matName == "TruckRubber" ? ShadowCastingMode.On : ShadowCastingMode.Off;
            keep.Add(child);
            t.rends.Add(mr);
            count++;
            if (child.name == "BarRed") {
                reds.Add(mr);
            } else if (child.name == "BarBlue") {
                blues.Add(mr);
            } else if (child.name == "Headlamp") {
                if (child.localPosition.x < 0f)
                    t.headL = mr;
                else
                    t.headR = mr;
            }
        }
        if (reds.Count > 0)
            t.barReds = reds.ToArray();
        if (blues.Count > 0)
            t.barBlues = blues.ToArray();
        return count;
    }

    /// <summary>
    /// Moves matching direct children of root under a new group named name, keeping their world
    /// poses; gives null when none match.
    /// </summary>
    private static Transform Gather(Transform root, string name, Func<string, bool> match) {
        List<Transform> found = new List<Transform>(6);
        for (int i = 0; i < root.childCount; i++) {
            Transform child = root.GetChild(i);
            if (match(child.name))
                found.Add(child);
        }
        if (found.Count == 0)
            return null;
        Transform group = new GameObject(name).transform;
        group.SetParent(root, false);
        for (int i = 0; i < found.Count; i++)
            found[i].SetParent(group, true);
        return group;
    }

    /// <summary>
    /// Destroys hinge children not in keep, sparing any named Baked.
    /// </summary>
    private static void StripBaked(Transform hinge, HashSet<Transform> keep) {
        for (int i = hinge.childCount - 1; i >= 0; i--) {
            Transform child = hinge.GetChild(i);
            if (!keep.Contains(child) && !child.name.StartsWith("Baked "))
                UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    private static void Strip(Transform under, HashSet<Transform> keep, Transform a, Transform b) {
        for (int i = under.childCount - 1; i >= 0; i--) {
            Transform child = under.GetChild(i);
            if (child != a && child != b && !keep.Contains(child))
                UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// For every MeshRenderer under under that is not kept or skipped, an unreadable mesh is
    /// reparented to under and kept as is. A readable mesh has each submesh's material mapped by
    /// sub, and null drops it. The rest are grouped by material with a transform into under's local
    /// space. Each group becomes one merged mesh on a new Baked child; returns merged plus kept
    /// renderers.
    /// </summary>
    private static int BakeUnder(Truck t, Transform under, Func<Transform, bool> skip, Func<Material, Material> sub, HashSet<Transform> keep) {
        Dictionary<Material, List<CombineInstance>> byMat = new Dictionary<Material, List<CombineInstance>>(24);
        Matrix4x4 toLocal = under.worldToLocalMatrix;
        int unreadable = 0;
        foreach (MeshRenderer mr in under.GetComponentsInChildren<MeshRenderer>(true)) {
            if (mr == null || keep.Contains(mr.transform))
                continue;
            if (skip != null && skip(mr.transform))
                continue;
            MeshFilter mf = mr.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null)
                continue;
            if (!mesh.isReadable) {
                mr.transform.SetParent(under, true);
                keep.Add(mr.transform);
                t.rends.Add(mr);
                unreadable++;
                continue;
            }
            Material[] mats = mr.sharedMaterials;
            for (int i = 0; i < mesh.subMeshCount && i < mats.Length; i++) {
                Material m = mats[i] != null ? sub(mats[i]) : null;
                if (m == null)
                    continue;
                List<CombineInstance> list;
                if (!byMat.TryGetValue(m, out list))
                    byMat[m] = list = new List<CombineInstance>(16);
                // World matrix of the piece, brought into under's local space, so the merged mesh
                // sits right under under.
                list.Add(new CombineInstance { mesh = mesh, subMeshIndex = i, transform = toLocal * mr.transform.localToWorldMatrix });
            }
        }
        int baked = 0;
        foreach (KeyValuePair<Material, List<CombineInstance>> pair in byMat) {
            int vertices = 0;
            foreach (CombineInstance ci in pair.Value)
                vertices += ci.mesh.vertexCount;
            Mesh merged = new Mesh { name = "ArmyTruck " + pair.Key.name };
            // Over 60000 vertices the mesh switches to 32-bit indices, since 16-bit ones cannot
            // address past 65535.
            if (vertices > 60000)
                merged.indexFormat = IndexFormat.UInt32;
            // Submeshes are merged into one and transforms applied; lightmap data is not combined.
            merged.CombineMeshes(pair.Value.ToArray(), true, true, false);
            merged.RecalculateBounds();
            t.meshes.Add(merged);
            GameObject go = new GameObject("Baked " + pair.Key.name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(under, false);
            go.layer = under.gameObject.layer;
            go.GetComponent<MeshFilter>().sharedMesh = merged;
            MeshRenderer rd = go.GetComponent<MeshRenderer>();
            rd.sharedMaterial = pair.Key;
            string matName = pair.Key.name;
            rd.shadowCastingMode = matName.StartsWith("VanBody") || matName.StartsWith("VanDark") || matName == "TruckRubber" ? ShadowCastingMode.On : ShadowCastingMode.Off;
            keep.Add(go.transform);
            t.rends.Add(rd);
            baked++;
        }
        return baked + unreadable;
    }

    /// <summary>
    /// Adds a POLICE text on each side, turned outward, in the built-in font. The shared material
    /// uses the custom shader if found, else the 3D text shader, else the font's own material. Its
    /// texture follows font atlas rebuilds; returns the number of labels made.
    /// </summary>
    private static int Letter(Truck t) {
        if (_font == null)
            _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (_font == null)
            return 0;
        if (_textMat == null) {
            Shader shader = Shader.Find("Swing/Label3D") ?? Shader.Find("GUI/3D Text Shader");
            Material mat;
            if (shader == null) {
                mat = _font.material;
            } else {
                mat = new Material(shader);
                mat.name = "ArmyTruckLabel3D";
                mat.mainTexture = _font.material.mainTexture;
            }
            _textMat = mat;
            Font.textureRebuilt += f => {
                if (_textMat != null && f == _font)
                    _textMat.mainTexture = f.material.mainTexture;
            };
        }
        int count = 0;
        foreach (float side in new float[] { -1f, 1f }) {
            GameObject go = new GameObject("POLICE~nomerge");
            go.transform.SetParent(t.v.root, false);
            go.transform.localPosition = new Vector3(side * 7.56f, 17.4f, -11.3f) / U;
            go.transform.localRotation = Quaternion.LookRotation(new Vector3(-side, 0f, 0f), Vector3.up);
            TextMesh text = go.AddComponent<TextMesh>();
            text.text = "POLICE";
            text.font = _font;
            text.fontSize = 96;
            text.fontStyle = FontStyle.Bold;
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.characterSize = 0.042f;
            text.color = new Color(0.09f, 0.2f, 0.52f);
            MeshRenderer rd = go.GetComponent<MeshRenderer>();
            rd.sharedMaterial = _textMat;
            rd.shadowCastingMode = ShadowCastingMode.Off;
            t.labels.Add(go);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Per-truck state kept beside the SwingVan.
    /// </summary>
    private sealed class Truck {
        public SwingVan v;
        /// <summary>
        /// Label number from Number; also picks T1 for the bar light and offsets the strobe and
        /// fire checks.
        /// </summary>
        public int n;
        public bool police;
        public string paint;
        public bool shown;
        /// <summary>
        /// down: wrecked; blown: exploded or never to explode; alight: burning toward blowAt; sunk:
        /// gone from play.
        /// </summary>
        public bool down;
        public bool blown;
        public bool alight;
        public bool sunk;
        /// <summary>
        /// Set when another truck's blow knocked it loose, so its wreck is logged as a blast.
        /// </summary>
        public bool chained;
        public bool noDriver;
        public Vector3 rest;
        public float restYaw;
        /// <summary>
        /// Seconds left to hold the rest pose through WriteTransform after stopping.
        /// </summary>
        public float settle;
        public List<Vector3> path;
        /// <summary>
        /// cum holds flat distances from the path start; s is the distance reached and spd the
        /// current speed along it.
        /// </summary>
        public float[] cum;
        public float s;
        public float spd;
        public float maxSpd;
        public float endYaw;
        public bool driving;
        /// <summary>
        /// most is the men to carry; put and lost are those out and those killed, and all three
        /// feed Left and Aboard.
        /// </summary>
        public int most;
        public int put;
        public bool unloading;
        public bool saidLoose;
        public float doorT;
        public float nextAt;
        public bool carrying;
        public int lost;
        public string downCause;
        /// <summary>
        /// his: taken by the driver for good; inHis: the driver is in it this frame.
        /// </summary>
        public bool his;
        public bool inHis;
        /// <summary>
        /// Gathered flame time compared with LitAfter.
        /// </summary>
        public float flame;
        public float burnUntil;
        public bool wasLoose;
        public Vector3 looseFrom;
        public float peak;
        public Light[] spots;
        public Light bar;
        public AudioSource engine;
        public AudioSource siren;
        public Renderer[] barReds;
        public Renderer[] barBlues;
        public Renderer headL;
        public Renderer headR;
        public int unit = -1;
        /// <summary>
        /// Last Flame stamp; -9 keeps it stale at start.
        /// </summary>
        public float flameAt = -9f;
        public float blowAt = float.PositiveInfinity;
        public readonly List<Renderer> rends = new List<Renderer>(28);
        public readonly List<Mesh> meshes = new List<Mesh>(28);
        public readonly List<Material> mats = new List<Material>(4);
        public readonly List<GameObject> labels = new List<GameObject>(2);
        /// <summary>
        /// Times and states of the bar lit changes, in step, for BarsReplay.
        /// </summary>
        public readonly List<float> litAt = new List<float>(4);
        public readonly List<bool> litOn = new List<bool>(4);
        /// <summary>
        /// Time of charring, or -1 before it.
        /// </summary>
        public float charAt = -1f;
    }

    /// <summary>
    /// One man's climb under watch: who names him in the log, at is when it started, and late is
    /// set once the 3 s warning is logged.
    /// </summary>
    private sealed class Watch {
        public SwingOpponent o;
        public string who;
        public float at;
        public bool late;
    }

    /// <summary>
    /// A man walked on to post in steps by StepClimbers.
    /// </summary>
    private struct Climber {
        public SwingOpponent o;
        public Vector3 post;
    }

    /// <summary>
    /// Holder of every van that calls Tick each frame and keeps one failure from stopping the next
    /// frame.
    /// </summary>
    private sealed class Runner : MonoBehaviour {
        private int _oops;

        /// <summary>
        /// Enabled with children but no trucks recorded means those are vans left from a reload,
        /// and they are destroyed.
        /// </summary>
        private void OnEnable() {
            if (_trucks.Count > 0 || transform.childCount == 0)
                return;
            int count = transform.childCount;
            for (int i = count - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);
            Debug.Log(string.Format("[SWING] army · truck · {0} trucks with no record (a reload): struck", count));
        }

        private void Update() {
            try {
                Tick();
            } catch (Exception e) {
                // The first error is logged in full, and then a count every 600th.
                if (_oops++ == 0)
                    Debug.LogError("[SWING] army · truck · the trucks' frame threw: " + e);
                else if (_oops % 600 == 0)
                    Debug.LogWarning("[SWING] army · truck · the trucks' frame has thrown " + _oops.ToString() + " times");
            }
        }
    }
}
}
