using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
/// <summary>
/// An animal brought down alive, and the cage that comes up around it where it lies.
///
/// Once it has lain still long enough, a cage rises out of the ground around it: floor plate,
/// posts, rails, bars and a lifting ring on the roof. If it gets up before the cage is done,
/// the cage sinks again and it is loose. Once caged, a helicopter can be sent for it: the line
/// comes down, is hooked to the ring, the slack is taken up, the cage is lifted clear of
/// everything round it and flown away.
/// </summary>
[DefaultExecutionOrder(245)]
public sealed class SwingAnimalCatch : MonoBehaviour
{
    public enum State { Loose, Down, Rising, Sinking, Caged, Hooked, Away }
    public State state { get; private set; } = State.Loose;

    public string what = "an animal";

    public System.Func<bool> heldDown;   // does he still have it pinned?
    public System.Func<float> facing;    // the way it faces, for the cage's heading
    public System.Func<Vector3, float> groundAt;   // how high the ground is under a point
    public System.Action<SwingAnimalCatch> onCaged;
    public System.Action<SwingAnimalCatch> onLoose;   // it came to before it was caged
    public System.Action<SwingAnimalCatch> onWoke;    // it came to while it's in there
    public System.Action<SwingAnimalCatch> onAway;    // gone with its helicopter
    public System.Action<SwingAnimalCatch> onLift;    // hooked on the line

    const float U = 6.76f;
    const float PlateTop = .05f, Post = .08f, Bar = .035f, BarEvery = .19f, LugUp = .08f, LinkRest = .31f, Cable = .017f, HookTop = .44f;

    SwingGoreBody _body;
    Vector3 _size;
    Transform _cage, _plate, _up, _rig;
    float _t, _still, _k, _ground, _cageYaw;
    Vector3 _last;
    bool _hasLast, _solid, _wasDown;
    SwingPlayerMotor _motor;

    public bool Caught => state == State.Caged || state == State.Hooked || state == State.Away;
    public bool DownNow => state == State.Down || state == State.Rising;
    public SwingGoreBody Animal => _body;
    public Transform Cage => _cage;
    /// <summary>The height of the floor inside the cage, measured up from the ground it stands on.</summary>
    public float Floor => PlateTop;
    public float Yaw => _cageYaw;
    public Vector3 Size => _size;
    /// <summary>A point just over the cage's roof.</summary>
    public Vector3 Eye => _cage != null ? _cage.TransformPoint(0f, _size.y + 0.20f, 0f) : Vector3.zero;

    /// <summary>Whether a helicopter has been sent for it.</summary>
    public bool Sent => _ship != null;
    /// <summary>The helicopter sent for it, or null.</summary>
    public SwingStoryDamChopper Ship => _ship;
    /// <summary>It has left the ground on the helicopter's line.</summary>
    public bool Carrying => state == State.Hooked && _off && _cage != null;

    /// <summary>Where a point taken when the cage left the ground is now, carried with the cage.</summary>
    public Vector3 Carried(Vector3 ghost) => Carrying ? _cage.position + _cage.rotation * (Quaternion.Inverse(_q0) * (ghost - _p0)) : ghost;

    /// <summary>`Carried`, backwards: take it where it is now to where it was when it left the ground.</summary>
    public Vector3 Ghost(Vector3 world)
    {
        // Inverse of `Carried`: both use the same cage frame, so a point taken through both comes
        // back unchanged.
        return Carrying ? _p0 + _q0 * (Quaternion.Inverse(_cage.rotation) * (world - _cage.position)) : world;
    }
    /// <summary>`Carried`, for a turn.</summary>
    public Quaternion Carried(Quaternion ghost) => Carrying ? _cage.rotation * Quaternion.Inverse(_q0) * ghost : ghost;

    /// <summary>The level of the cage's floor under the point `p`, and whether `p` is over the cage at all.
    /// Carried, it is measured in the frame the cage had when it left the ground.</summary>
    public bool FloorUnder(Vector3 p, out float y)
    {
        y = 0f;
        if (_cage == null || !Caught) return false;
        var frame = Carrying ? _p0 : _cage.position;
        var local = Quaternion.Inverse(Carrying ? _q0 : _cage.rotation) * (p - frame);
        // A 6 cm margin around the footprint, and up to 1.5 m below the floor, still counts as
        // over the cage.
        if (Mathf.Abs(local.x) > _size.x * 0.5f + .06f ||
            Mathf.Abs(local.z) > _size.z * 0.5f + .06f ||
            local.y < -1.5f || local.y > _size.y) return false;
        // Carried, the floor is given in the lift-off frame, matching `Ghost`.
        y = frame.y + PlateTop;
        return true;
    }

    /// <summary>Put a thing back to where it was when the cage picked it up.</summary>
    public void RiderHome(Transform root)
    {
        if (!Carrying || root == null) return;
        // The first call for a root records it where it stands now, so its first call must come
        // while it is still in the lift-off frame.
        int i = Rider(root); root.SetPositionAndRotation(_riderP[i], _riderQ[i]);
    }
    /// <summary>`RiderHome`, backwards: carry it with the cage.</summary>
    public void RiderCarry(Transform root)
    {
        if (!Carrying || root == null) return;
        Rider(root); root.SetPositionAndRotation(Carried(root.position), Carried(root.rotation));
    }
    int Rider(Transform root)
    {
        // Riders are kept by index across three parallel lists; they are never removed, so indices
        // stay valid.
        int i = _riders.IndexOf(root); if (i >= 0) return i;
        _riders.Add(root); _riderP.Add(root.position); _riderQ.Add(root.rotation); return _riders.Count - 1;
    }
    /// <summary>Carry a whole transform with the cage while it is in the air (LateUpdate).</summary>
    public void Carry(Transform root)
    {
        if (root != null && !_carry.Contains(root)) _carry.Add(root);
    }
    /// <summary>Parent a piece onto the cage's bars, so it moves with them.</summary>
    public void Dress(Transform piece) { if (piece != null && _up != null) piece.SetParent(_up, false); }
    void LateUpdate()
    {
        if (!Carrying || _carry.Count == 0 || SwingReplay.Replaying) return;
        for (int i = _carry.Count - 1; i >= 0; i--)
        {
            var t = _carry[i]; if (t == null) { _carry.RemoveAt(i); continue; } RiderCarry(t);
        }
    }

    /// <summary>
    /// A cage already standing, with no animal in it.
    /// </summary>
    public static SwingAnimalCatch Holding(Transform parent, Vector3 at, float yaw, Vector3 size, string what)
    {
        var b = new GameObject("Catch · " + what + "~nomerge");
        if (parent != null) b.transform.SetParent(parent, false);
        var c = b.AddComponent<SwingAnimalCatch>();
        // A cage is never smaller than 0.6 × 0.5 × 0.8 m.
        c._size = new Vector3(Mathf.Max(0.6f, size.x), Mathf.Max(0.50f, size.y), Mathf.Max(0.8f, size.z));
        c.what = what; c._ground = at.y;
        c.Build(at, yaw);
        c._k = 1f; c.Pose();
        c.state = State.Caged;
        c._wasDown = false;      // there is nothing in it to wake
        c._solid = false;
        SwingReplay.Touch(c._cage);
        return c;
    }

    /// <summary>
    /// Watch an animal, and cage it once it is down. `cage` is the size the cage is to be.
    /// </summary>
    public static SwingAnimalCatch Watch(SwingGoreBody animal, Vector3 cage, Transform parent, string what = null)
    {
        if (animal == null) return null;
        var b = new GameObject("Catch · " + (what ?? animal.what ?? "an animal") + "~nomerge");
        if (parent != null) b.transform.SetParent(parent, false);
        var c = b.AddComponent<SwingAnimalCatch>();
        c._body = animal;
        c._size = new Vector3(Mathf.Max(0.6f, cage.x), Mathf.Max(0.50f, cage.y), Mathf.Max(0.8f, cage.z));
        c.what = what ?? animal.what ?? "an animal";
        return c;
    }

    void OnEnable()  { if (!All.Contains(this)) All.Add(this); }
    void OnDisable() { All.Remove(this); }
    /// <summary>
    /// Release the helicopter only if this cage made it.
    /// </summary>
    void OnDestroy() { Unblock(); if (_shipMine && _ship != null && !_ship.Gone) _ship.Release(); }

    bool _blocked;
    void Block(Transform t, Vector3 centre, Vector3 half)
    {
        Unblock();
        SwingCarJumps.AddBlock(this, t, centre, half);
        _blocked = true;
    }
    void Unblock()
    {
        if (!_blocked) return;
        _blocked = false;
        SwingCarJumps.Clear(this);
    }

    public void Strike()
    {
        // Unity's overloaded check: a destroyed component is false here even though the reference
        // is not null.
        if (!this) return;
        if (_cage != null) SwingReplay.Ghost(_cage.gameObject);
        Destroy(gameObject);
    }
    public void PutAway()
    {
        if (this) SwingUnseen.PutAway(gameObject, null);
    }

    readonly List<Collider> _walls = new List<Collider>(6);   // on only once he is clear of the cage
    readonly Transform[] _cables = new Transform[4];          // the four corner lines, by corner
    Quaternion _q0 = Quaternion.identity;                     // the cage's turn when `_p0` was taken
    readonly List<Transform> _riders = new List<Transform>(3);
    readonly List<Transform> _carry  = new List<Transform>(3);
    readonly List<Vector3> _riderP = new List<Vector3>(3);    // where each one was, when `_p0` was taken
    readonly List<Quaternion> _riderQ = new List<Quaternion>(3);

    public static float Settle = .6f, SettleMost = 2.5f, Rise = 1.2f, Sink = .5f, LineSpeed = 5f, LiftBy = 9f;
    public static float ShipFrom = 460f, ShipUp = 70f, TreeTop = 16f, ClearRound = 14f, RiseMargin = 2.5f, WaterLow = 9f, Drag = .0044f, TakeUp = 1f, LiftOff = 1.5f, LiftFast = 5f;

    static Material _unmarked;
    public static SwingStoryDamChopper Unmarked(Transform parent, Vector3 at, float yaw)
    {
        if (_unmarked == null) _unmarked = SwingLairKit.Std("Unmarked helicopter paint", new Color(.048f, .051f, .056f), .5f, .3f);
        return SwingStoryDamChopper.Make(parent, at, yaw, _unmarked, null, "Unmarked helicopter");
    }
    public static float ShipsApart = 18f;       // closer than this, and one cage waits on the other
    public static readonly List<SwingAnimalCatch> All = new List<SwingAnimalCatch>(4);
    /// <summary>Is anyone already waiting on a helicopter close to here?</summary>
    static SwingAnimalCatch Busy(Vector3 at, SwingAnimalCatch self)
    {
        foreach (var c in All)
            if (c != null && c != self && c._cage != null && c.state != State.Away && c._ship != null
                && !c._leaving && Flat(c._cage.position - at) < ShipsApart) return c;
        return null;
    }

    /// <summary>Whether this cage is waiting for another one's helicopter to leave before it asks for its own.</summary>
    public bool Waiting => _waitTo != Vector3.zero;
    SwingAnimalCatch _wait;
    Vector3 _waitTo;
    Transform _waitParent;
    System.Func<Transform, Vector3, float, SwingStoryDamChopper> _waitMake;
    System.Action<SwingAnimalCatch> _waitNone;
    int _waitN;
    void StepWait()
    {
        if (_wait == null && _waitTo == Vector3.zero) return;
        // Keep waiting while the other cage still has a helicopter that has not started leaving.
        if (_wait != null && _wait.state != State.Away && _wait._cage != null && _wait._ship != null && !_wait._leaving) return;
        _wait = null;
        // If this cage is no longer simply caged, the wait is dropped without calling `none`.
        if (_cage == null || state != State.Caged) { ClearWait(); return; }
        var other = Busy(_cage.position, this);
        // Another cage may have become busy nearby meanwhile: wait on that one instead.
        if (other != null) { _wait = other; return; }
        // The request is copied out before `ClearWait`, which wipes the fields `SendNow` needs.
        var none = _waitNone; var to = _waitTo; var parent = _waitParent; var make = _waitMake; var n = _waitN;
        ClearWait();
        if (!SendNow(to, n, parent, make)) { Say("no helicopter for it"); none?.Invoke(this); }
    }
    void ClearWait() { _wait = null; _waitTo = Vector3.zero; _waitParent = null; _waitMake = null; _waitNone = null; }

    /// <summary>
    /// One call for a whole pile of cages: each goes out to its own helicopter, on its own bearing,
    /// and a cage that would crowd one already being lifted waits for it instead. Returns how many
    /// were sent or set waiting; `none` is told of each one that could not be.
    /// </summary>
    public static int SendFor(IList<SwingAnimalCatch> grabs, Vector3 to, Transform parent,
        System.Func<Transform, Vector3, float, SwingStoryDamChopper> make = null,
        System.Action<SwingAnimalCatch> none = null)
    {
        int done = 0;
        for (int i = 0; grabs != null && i < grabs.Count; i++)
        {
            var g = grabs[i]; if (g == null) continue;
            bool yours = false;
            // Only a caged cage with no helicopter yet and nothing over it can be sent for; every
            // other entry goes to `none`.
            if (g.state == State.Caged && g._cage != null && g._ship == null && !g.Covered())
            {
                var other = Busy(g._cage.position, g);
                // A cage that would crowd a busy one keeps the whole request and counts as done;
                // `StepWait` sends it later with the same index, so its bearing is unchanged.
                if (other != null) { g._wait = other; g._waitTo = to; g._waitParent = parent; g._waitMake = make; g._waitNone = none; g._waitN = i; done++; g.Say("the helicopter for " + other.what + " is over the next cage: this one after it"); continue; }
                yours = g.SendNow(to, i, parent, make);
            }
            if (yours) done++; else { g.Say("no helicopter for it"); none?.Invoke(g); }
        }
        return done;
    }

    /// <summary>Something standing over the cage's corners or middle, so no line can reach it.</summary>
    bool Covered()
    {
        if (_cage == null) return false;
        // Anything above the roof plus 0.6 m counts as covering it.
        float floor = _cage.position.y + RoofLocal + .6f;
        float d = _size.x * .5f, l = _size.z * .5f;
        // Four corners by the bits of `i`, then the middle for i = 4.
        for (int i = 0; i < 5; i++)
            if (SwingStoryDamChopper.RoofsAlong(i == 4 ? _cage.position : _cage.TransformPoint((i & 1) == 0 ? -d : d, 0f, (i & 2) == 0 ? -l : l), Vector3.zero, 0f) > floor)
            { Say("something stands over its cage: no line can reach it"); return true; }
        return false;
    }

    bool SendNow(Vector3 to, int n, Transform parent, System.Func<Transform, Vector3, float, SwingStoryDamChopper> make)
    {
        var over = _cage.position;
        // With no usable direction given, under a metre flat, it flies out away from the world
        // origin.
        var o = to - over; o.y = 0f; o = o.sqrMagnitude > 1f ? o.normalized : OutOfTown(over);
        SwingStoryDamChopper ship = null;
        // A failing helicopter factory is logged and counts as no helicopter, so one bad cage does
        // not stop the rest of a batch.
        try { ship = MakeShip(over, o, n, parent, make); }
        catch (System.Exception e) { Debug.LogException(e); ship = null; }
        // Only helicopters made here are marked as this cage's own, so `OnDestroy` releases those
        // and never one handed in through `Lift`.
        if (ship != null && Lift(ship, o)) { _shipMine = true; return true; }
        // A helicopter made but not taken by `Lift` is released here, so it is not left flying
        // without a cage.
        if (ship != null) ship.Release();
        return false;
    }

    SwingStoryDamChopper _ship;
    Vector3 _away;
    Transform _line, _hook, _hookLink, _slack;
    bool _lineOut, _leaving, _off, _shipMine; // off: the bottom has left the ground
    bool _hasFrom; Vector3 _fromPrev, _eye, _eyePrev, _riseTo;
    float _paid, _len, _hookT, _riseBy, _slingH;
    Vector3 _p0; Transform _mark;

    public static Vector3 ToDam(Vector3 from)
    {
        var d = SwingDam.Location;
        if (new Vector2(d.x, d.z).sqrMagnitude > 1f) return d;
        return from + OutOfTown(from) * 1000f;
    }
    static Vector3 OutOfTown(Vector3 at)
    {
        var d = new Vector3(at.x, 0f, at.z);
        return d.sqrMagnitude > 1f ? d.normalized : Vector3.right;
    }
    /// <summary>A point `far` out from `over` along `dir`, high enough over the roofs between.</summary>
    static Vector3 ShipAt(Vector3 over, Vector3 dir, float far)
    {
        var o = over + dir * far;
        // The start height is the higher of `ShipUp` over the cage or 25 m over the tallest roof
        // on the way in.
        o.y = Mathf.Max(over.y + ShipUp, SwingStoryDamChopper.RoofsAlong(over, dir, far) + 25f);
        return o;
    }
    /// <summary>
    /// The ship for this cage. `n` is how many cages were asked for before it, so two of them do not
    /// come from one bearing; bearings either side are tried for a start point nobody can see, and
    /// failing that it starts further out.
    /// </summary>
    static SwingStoryDamChopper MakeShip(Vector3 over, Vector3 from, int n, Transform parent,
        System.Func<Transform, Vector3, float, SwingStoryDamChopper> make)
    {
        Vector3 o = default; bool seen = false;
        for (int k = 0; k < 9 && !seen; k++)
        {
            // Each cage starts 22° round from the one before, and the tries alternate either side
            // in 35° steps: 0, -35, +35, -70, +70… up to ±140.
            o = ShipAt(over, Quaternion.Euler(0f, n * 22f + (k % 2 == 0 ? 1f : -1f) * ((k + 1) / 2) * 35f, 0f) * from, ShipFrom);
            seen = !SwingJobUnseen.Seen(new Bounds(o, new Vector3(16f, 6f, 16f)), null);
        }
        // With no unseen bearing, it comes from the base bearing at 1.7 times the distance
        // instead.
        if (!seen) o = ShipAt(over, Quaternion.Euler(0f, n * 22f, 0f) * from, ShipFrom * 1.7f);
        var d  = over - o; d.y = 0f;
        var ship = make != null ? make(parent, o, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg) : Unmarked(parent, o, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
        if (ship == null) return null;
        ship.topSpeed = 44f;
        ship.takeable = false;
        SwingReplay.Keep(ship.transform);
        Debug.Log($"[SWING] catch · the lift: a helicopter made {Flat(o - over):0} m off at ({o.x:0}, {o.y:0}, {o.z:0})" +
            (seen ? ", unseen" : ", in the open (nowhere he couldn't see)"));
        return ship;
    }
    static float Flat(Vector3 d) { d.y = 0f; return d.magnitude; }
    void Say(string s) => Debug.Log("[SWING] catch · " + what + ": " + s);

    bool BodyThere => _body != null && !_body.Gone && _body.root != null;

    bool Down()
    {
        if (!BodyThere || _body.Dead || _body.Carried) return false;
        return SwingSedation.Asleep(_body) || (heldDown != null && heldDown());
    }

    void Update()
    {
        if (SwingReplay.Replaying) return;
        // The frame step is capped at `PlateTop`, 0.05 s, so a long hitch cannot throw the rising
        // cage or the swing far in one go.
        float dt = Mathf.Min(Time.deltaTime, PlateTop);
        if (dt <= 0f) return;
        if (state == State.Away) return;
        if (Carrying)
        {
            // While carried, riders are put back where they were at lift-off before this frame's
            // motion; `LateUpdate` carries them again after it.
            for (int i = _carry.Count - 1; i >= 0; i--)
            {
                var t = _carry[i];
                if (t == null) _carry.RemoveAt(i);
                else RiderHome(t);
            }
        }
        // A caged or hooked cage stays when the animal is gone; before that the cage has nothing
        // left to hold.
        bool gone = !BodyThere && state != State.Caged && state != State.Hooked;
        if (gone) // the animal was torn down underneath us: nothing left to wait on
        { if (state == State.Rising || state == State.Sinking) { state = State.Sinking; StepSink(dt); } else Strike(); return; }
        // Every frame after it is down, the animal is flagged for the car-hit check, dead ones
        // excepted.
        if (state != State.Loose && BodyThere && !_body.Dead) SwingAnimals.CarHitNow(_body);
        switch (state)
        {
            case State.Loose:
                if (!Down()) { _hasLast = false; break; }
                state = State.Down; _t = 0f; _still = 0f; _hasLast = false;
                if (_mark == null) { _mark = new GameObject("Where it lies").transform; _mark.SetParent(transform, false); }
                _mark.position = _body.Middle;
                // The spot is blocked for cars until a cage stands there or the animal gets up.
                Block(_mark, Vector3.zero, new Vector3(1.5f, 1f, 1.5f)); // until it's in the cage or it's gone
                break;
            case State.Down: StepDown(dt); break;
            case State.Rising: StepRise(dt); break;
            case State.Sinking: StepSink(dt); break;
            case State.Caged: StepCaged(dt); break;
            case State.Hooked: StepHooked(dt); break;
        }
    }

    void StepDown(float dt)
    {
        if (!Down()) { state = State.Loose;
            Unblock(); return; }
        _t += dt;
        Vector3 mid = _body.Middle;
        _mark.position = mid;
        // The first frame reads as moving, 99 m/s, so the settle timer always starts from a real
        // measured frame.
        float v = _hasLast ? (mid - _last).magnitude / dt : 99f; _last = mid; _hasLast = true;
        // Any speed over 0.35 m/s restarts the stillness count.
        _still = v > .35f ? 0f : _still + dt;
        // It cages once still for `Settle` seconds, or after `SettleMost` down even if it never
        // lay still.
        if (_still < Settle && _t < SettleMost) return;
        // The cage goes under the middle of its nodes, not wherever its middle happens to be.
        Vector3[] n = _body.Nodes;
        if (n != null && n.Length > 1)
        {
            var c = Vector3.zero; for (int i = 0; i < n.Length; i++) c += n[i]; c /= n.Length;
            mid = new Vector3(c.x, mid.y, c.z);
        }
        Begin(mid);
    }

    /// <summary>
    /// Without a ground source the city grid is asked in its own units, scaled by `U`, sampled from
    /// a metre above the point.
    /// </summary>
    float GroundUnder(Vector3 p) => groundAt != null ? groundAt(p) : SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 1f) * U) / U;

    void Begin(Vector3 mid)
    {
        _ground = GroundUnder(mid);
        // The way it is facing, not the way it happens to be lying.
        float y = _body.Limp ? _body.FacingNow : (facing != null ? facing() : _body.root.eulerAngles.y);
        Build(new Vector3(mid.x, _ground, mid.z), y);   // the ground, not wherever the feet were
        Block(_cage, new Vector3(0f, _size.y * .5f, 0f), new Vector3(_size.x * .5f + .5f, _size.y * .5f, _size.z * .5f + .5f));
        _k = 0f; Pose();
        state = State.Rising;
        SwingSfx.Scene("gate_motor", mid, .9f, 12, 22000f);
        Say($"down: its cage coming up at ({mid.x:0.0}, {_ground:0.0}, {mid.z:0.0}), facing {y:0}");
    }

    void StepRise(float dt)
    {
        bool still = Down();
        // The animal must stay within the cage's footprint plus 0.6 m across and 0.8 m along, or
        // the rising cage gives up.
        if (still) { var l = _cage.InverseTransformPoint(_body.Middle); still = Mathf.Abs(l.x) < _size.x * .5f + .6f && Mathf.Abs(l.z) < _size.z * .5f + .8f; }
        if (!still) { state = State.Sinking; Say("up before its cage was: the cage goes back down, loose again"); onLoose?.Invoke(this); return; }
        // Rising takes `Rise` seconds, never under 0.1 s so a zero setting does not divide by
        // zero.
        _k = Mathf.MoveTowards(_k, 1f, dt / Mathf.Max(.1f, Rise));
        Pose(); SwingReplay.Touch(_cage);
        if (_k < 1f) return;
        state = State.Caged; _wasDown = true; _solid = false;
        SwingSfx.Scene("cage_door", Eye, 1f, 14f, 22000f);
        SwingSfx.Scene("impact_steel", _cage.position, .7f, 10f, 22000f);
        Say("caged");
        onCaged?.Invoke(this);
    }

    void StepSink(float dt)
    {
        if (_cage == null) { state = State.Loose; return; }
        _k = Mathf.MoveTowards(_k, 0f, dt / Mathf.Max(.1f, Sink));
        Pose(); SwingReplay.Touch(_cage);
        if (_k > 0f) return;
        Unblock();
        SwingReplay.Ghost(_cage.gameObject);
        Destroy(_cage.gameObject);
        _cage = null; _plate = null; _up = null; _walls.Clear();
        state = State.Loose; _hasLast = false;
    }
    void StepCaged(float dt)
    {
        Solid();
        StepWait();
        bool still = BodyThere && !_body.Dead && (_body.Limp || Down());
        // Waking is reported once per sleep: it must be seen down again before another wake fires.
        if (_wasDown && !still) { _wasDown = false; if (BodyThere && !_body.Dead) { Say("awake in its cage"); onWoke?.Invoke(this); } }
        else if (still) _wasDown = true;
        StepLine(dt, still);
    }

    // The walls turn solid only once the player is not standing inside the cage.
    void Solid()
    {
        if (_solid || _cage == null) return;
        if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
        if (_motor != null)
        {
            var l = _cage.InverseTransformPoint(_motor.transform.position);
            // The walls stay off while the player is within 0.55 m of the cage, so they cannot
            // appear inside him.
            if (Mathf.Abs(l.x) < _size.x * .5f + .55f && Mathf.Abs(l.z) < _size.z * .5f + .55f && l.y > -1f && l.y < _size.y + .3f) return;
        }
        _solid = true;
        foreach (var w in _walls) if (w != null) w.enabled = true;
    }

    static Material _steel, _frame, _floorMat, _lineMat, _hookMat, _cableMat, _tagMat, _inkMat;
    static void Materials()
    {
        if (_steel != null) return;
        _steel   = SwingLairKit.Std("Catch cage bars",  new Color(.40f, .43f, .45f), .62f, .85f);
        _frame   = SwingLairKit.Std("Catch cage frame", new Color(.13f, .14f, .15f), .35f, .4f);
        _floorMat = SwingLairKit.Std("Catch cage plate", new Color(.24f, .25f, .26f), .4f, .6f);
        _lineMat = SwingLairKit.Std("Sling line", new Color(.07f, .07f, .07f), .20f, .1f);
        _hookMat = SwingLairKit.Std("Sling hook", new Color(.86f, .62f, .10f), .5f, .6f);
        _cableMat = SwingLairKit.Std("Sling cable", new Color(.20f, .21f, .22f), .45f, .8f);
        _tagMat  = SwingLairKit.Std("Cage tag", new Color(.95f, .78f, .08f), .3f, 0f);
        _inkMat  = SwingLairKit.Std("Cage tag print", new Color(.05f, .05f, .05f), .1f, 0f);
    }
    static Transform Box(Transform under, float x0, float x1, float y0, float y1, float z0, float z1, Material m, string name)
    {
        var t = SwingPrimitives.Create(under, name, PrimitiveType.Cube, m);
        t.localPosition = new Vector3((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2);
        t.localScale = new Vector3(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0), Mathf.Abs(z1 - z0));
        return t;
    }
    void Wall(Vector3 centre, Vector3 size, string name)
    {
        var b = new GameObject(name).AddComponent<BoxCollider>();
        b.transform.SetParent(_cage, false);
        b.center = centre; b.size = size;
        b.enabled = false;   // off until `Solid` turns it on
        _walls.Add(b);
    }

    /// <summary>
    /// The cage, on the ground, around a point. Its length runs along +Z. The plate is the floor;
    /// the bars, posts, rails, roof and lifting ring all hang off `_up`, which rises out of the ground.
    /// </summary>
    void Build(Vector3 at, float yaw)
    {
        Materials();
        _cage = new GameObject("Catch cage~nomerge").transform;
        _cage.SetParent(transform, false);
        _cage.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
        _cageYaw = yaw;
        float hw = _size.x * .5f, hl = _size.z * .5f, h = _size.y;
        float floor = PlateTop, top = floor + h;
        _plate = new GameObject("Plate").transform;
        _plate.SetParent(_cage, false);
        Box(_plate, -hw - .06f, hw + .06f, -.10f, floor, -hl - .06f, hl + .06f, _floorMat, "Floor plate");
        foreach (float f in new[] { -hw * .6f, hw * .6f })
            Box(_plate, f - .07f, f + .07f, -.16f, -.10f, -hl - .06f, hl + .06f, _frame, "Skid");

        _up = new GameObject("Bars").transform;
        _up.SetParent(_cage, false);
        foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f })
            Box(_up, sx * hw - .04f, sx * hw + .04f, floor, top, sz * hl - .04f, sz * hl + .04f, _frame, "Post");

        foreach (float rT in new[] { floor + h * .48f, top })
        {
            float size = rT >= top ? .08f : .05f;
            foreach (float sx in new[] { -1f, 1f })
                Box(_up, sx * hw - size * .5f, sx * hw + size * .5f, rT - size * .5f, rT + size * .5f, -hl, hl, _frame, "Rail");
            foreach (float sz in new[] { -1f, 1f })
                Box(_up, -hw, hw, rT - size * .5f, rT + size * .5f, sz * hl - size * .5f, sz * hl + size * .5f, _frame, "Rail");
        }
        var bar = new Vector3(Bar, h * .5f, Bar);
        // Bars are spaced about `BarEvery` apart, at least two gaps per side; the end bars are
        // left out, as the posts stand there.
        int nZ = Mathf.Max(2, Mathf.RoundToInt(_size.z / BarEvery));
        int nX = Mathf.Max(2, Mathf.RoundToInt(_size.x / BarEvery));
        for (int i = 1; i < nZ; i++)
        {
            float zz = Mathf.Lerp(-hl, hl, i / (float)nZ);
            foreach (float side in new[] { -hw, hw }) Rod(new Vector3(side, floor + h * .5f, zz), bar, Vector3.zero, "Bar");
        }
        for (int i = 1; i < nX; i++)
        {
            float xx = Mathf.Lerp(-hw, hw, i / (float)nX);
            foreach (float side in new[] { -hl, hl }) Rod(new Vector3(xx, floor + h * .5f, side), bar, Vector3.zero, "Bar");
        }
        int nT = Mathf.Max(2, Mathf.RoundToInt(_size.z / .304f));
        for (int i = 1; i < nT; i++)
            Rod(new Vector3(0f, top, Mathf.Lerp(-hl, hl, i / (float)nT)), new Vector3(Bar, hw, Bar), new Vector3(0f, 0f, 90f), "Roof bar");

        // The spine along the roof, and the lifting ring in the middle of it.
        Box(_up, -.05f, .05f, top, top + .07f, -hl, hl, _frame, "Spine");
        Box(_up, -.11f, .11f, top + .07f, top + .11f, -.11f, .11f, _frame, "Ring's foot");
        foreach (float side in new[] { -.08f, .08f })
            Box(_up, side - .02f, side + .02f, top + .11f, top + .24f, -.02f, .02f, _hookMat, "Ring");
        Box(_up, -.1f, .1f, top + .22f, top + .26f, -.02f, .02f, _hookMat, "Ring");

        Rigging(hw, hl, top, h);

        Wall(new Vector3(-hw, floor + h * .5f, 0), new Vector3(.06f, h, _size.z), "Bars");
        Wall(new Vector3(hw, floor + h * .5f, 0), new Vector3(.06f, h, _size.z), "Bars");
        Wall(new Vector3(0, floor + h * .5f, -hl), new Vector3(_size.x, h, .06f), "Bars");
        Wall(new Vector3(0, floor + h * .5f, hl), new Vector3(_size.x, h, .06f), "Bars");
        Wall(new Vector3(0, top + .03f, 0), new Vector3(_size.x + .1f, .08f, _size.z + .1f), "Roof");
        SwingReplay.Keep(_cage);
    }

    void Rigging(float hw, float hl, float top, float h)
    {
        _slingH = SlingHeight(_size);
        foreach (float sx in new[] { -1f, 1f })
            foreach (float sz in new[] { -1f, 1f })
                Box(_up, sx * hw - .05f, sx * hw + .05f, top + .04f, top + .11f, sz * hl - .05f, sz * hl + .05f, _frame, "Lug");
        _slack = new GameObject("Sling, slack").transform;
        _slack.SetParent(_up, false);
        var ahead = new Vector3(0f, top + LinkRest, 0f);   // the master link the four corner lines meet at
        foreach (float sx in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f })
            Span(SwingPrimitives.Create(_slack, "Cable", PrimitiveType.Cylinder, _cableMat),
                new Vector3(sx * hw, top + LugUp, sz * hl), ahead, false);
        Link(_slack, ahead, Quaternion.Euler(0f, 90f, 0f));
        float ty = PlateTop + Mathf.Min(1.15f, h * .55f), tx = Mathf.Min(.3f, hw * .4f), tz = hl + Bar + .012f;
        Box(_up, tx - .15f, tx + .15f, ty - .1f, ty + .1f, tz, tz + .008f, _tagMat, "Tag");
        Box(_up, tx - .13f, tx + .13f, ty + Bar, ty + .065f, tz + .008f, tz + .01f, _inkMat, "Tag print");
        Box(_up, tx - .13f, tx - .02f, ty - .07f, ty - .01f, tz + .008f, tz + .01f, _inkMat, "Tag print");
        Box(_up, tx - .008f, tx + .008f, ty + .1f, ty + .16f, hl - .01f, tz + .006f, _cableMat, "Tag wire");
    }

    /// <summary>
    /// The sling height is just under half the cage's diagonal and at least 1.5 m: a 1 × 2 m cage
    /// gives 1.5 m, a 3 × 4 m cage 2.45 m.
    /// </summary>
    static float SlingHeight(Vector3 size) => Mathf.Max(1.5f, .49f * Mathf.Sqrt(size.x * size.x + size.z * size.z));

    /// <summary>Stretch a cylinder from `a` to `b`, in world space or in its parent's.</summary>
    static void Span(Transform c, Vector3 a, Vector3 b, bool world)
    {
        var d = b - a;
        float len = Mathf.Max(.01f, d.magnitude);
        var q = Quaternion.FromToRotation(Vector3.up, d / len);
        if (world) c.SetPositionAndRotation((a + b) * .5f, q);
        else { c.localPosition = (a + b) * .5f; c.localRotation = q; }
        // The 0.5 factor is because a cylinder primitive is two units tall.
        c.localScale = new Vector3(.034f, len * .5f, .034f);
    }

    static void Link(Transform under, Vector3 at, Quaternion q)
    {
        var t = new GameObject("Master link").transform;
        t.SetParent(under, false);
        t.localPosition = at;
        t.localRotation = q;
        Box(t, -.07f, .07f, -.05f, -.03f, -.015f, .015f, _hookMat, "Link");
        Box(t, -.07f, .07f, .03f, .05f, -.015f, .015f, _hookMat, "Link");
        Box(t, -.07f, -.05f, -.05f, .05f, -.015f, .015f, _hookMat, "Link");
        Box(t, .05f, .07f, -.05f, .05f, -.015f, .015f, _hookMat, "Link");
    }

    void Rod(Vector3 at, Vector3 scale, Vector3 euler, string name)
    {
        var t = SwingPrimitives.Create(_up, name, PrimitiveType.Cylinder, _steel);
        t.localPosition = at;
        t.localScale = scale;
        t.localRotation = Quaternion.Euler(euler);
    }

    void Pose()
    {
        if (_cage == null) return;
        // The plate comes up over the first 15% of `_k` and the bars from 10% on, easing out; at
        // `_k` = 0 the bars sit below the ground by the cage's height plus 0.45 m.
        float plate = Mathf.Clamp01(_k / .15f);
        float climb = Mathf.Clamp01((_k - .10f) / .9f); climb = 1f - (1f - climb) * (1f - climb);
        _plate.localPosition = new Vector3(0, -.08f * (1 - plate), 0);
        _up.localPosition = new Vector3(0, -(_size.y + .45f) * (1 - climb), 0);
    }

    // The height of the cage's roof over its base, and the world spot of its master link.
    float RoofLocal => PlateTop + _size.y;

    Vector3 LinkAt => _cage != null ? _cage.TransformPoint(0f, RoofLocal + LinkRest, 0f) : Vector3.zero;

    public bool Lift(SwingStoryDamChopper ship, Vector3 away)
    {
        if (ship == null || state != State.Caged || _ship != null || _cage == null) return false;
        _ship = ship;
        away.y = 0f;
        _away = away.sqrMagnitude > .0001f ? away.normalized : Vector3.forward;
        ship.takeable = false;
        ship.focus = () => _cage != null ? LinkAt : ship.Position;
        ship.plan = SwingStoryDamChopper.Plan.Sling;
        _lineOut = false; _paid = 0f; _leaving = false; _off = false;
        Say($"a helicopter sent for it, from {Flat(ship.Position - _cage.position):0} m off");
        return true;
    }

    void StepLine(float dt, bool asleep)
    {
        // With no helicopter, a line still out is taken back.
        if (_ship == null) { if (_lineOut) DropLine(); return; }
        if (_ship.Gone || _ship.Down) { _ship = null; DropLine(); Say("its helicopter is gone: still caged"); return; }
        var link = LinkAt;
        var bite = _ship.SlingPoint;
        if (!_lineOut)
        {
            // The line only drops once she hovers within 1.8 m flat of the link, slower than 2.5
            // m/s and at least 3 m above it.
            if (Flat(bite - link) > 1.8f || _ship.Velocity.magnitude > 2.5f || bite.y < link.y + 3f) return;
            _lineOut = true; _paid = 0f;
            MakeLine();
            SwingSfx.Scene("winch", link, .9f, 16f, 22000f);
            Say("the line coming down");
        }
        var x = link - bite; float len = Mathf.Max(.01f, x.magnitude);
        float reach = Mathf.Max(0f, len - HookTop);
        // The paid-out line never goes past the link; the hook block's own height is kept back
        // from the reach.
        _paid = Mathf.Min(reach, _paid + LineSpeed * dt);
        DrawRig(bite, bite + x / len * (_paid + HookTop), false);
        // The hook only bites once the line has reached the link and the animal is no longer
        // asleep; while it sleeps the line waits paid out.
        if (_paid < reach - .02f || asleep) return;
        state = State.Hooked; _len = len; _eye = _eyePrev = link; _hookT = 0f; _leaving = false; _off = false; _hasFrom = false;
        // The walls go off and the slack sling is hidden once hooked: the drawn corner lines
        // replace it, and the walls would catch on things in the air.
        foreach (var w in _walls) if (w != null) w.enabled = false;
        if (_slack != null) _slack.gameObject.SetActive(false);
        ClearOf(_cage.position, ClearRound, out float lo, out float top);
        // The rise goes over the tallest thing around or the lowest ground plus tree height,
        // whichever is higher, and the margin on top.
        float arc = Mathf.Max(top, lo + TreeTop) + RiseMargin;
        _riseTo = new Vector3(link.x, arc + RoofLocal + _slingH, link.z);
        // The climb is at least `LiftBy` and never more than 90 m, whatever the surroundings say.
        _riseBy = Mathf.Clamp(_riseTo.y - link.y, LiftBy, 90f);
        _riseTo.y = link.y + _riseBy;
        // The helicopter's station keeps her own height above the link as it is now, shifted up to
        // where the link has to rise to.
        var station = _riseTo + Vector3.up * (_ship.Position.y - link.y - _ship.slingHeight);
        _ship.focus = () => station;
        _ship.slingSpeed = TakeUp;
        SwingSfx.Scene("latch_pop", link, 1f, 14f, 22000f);
        SwingSfx.Scene("impact_steel", link, .6f, 12f, 22000f);
        Say($"hooked: the slack taken up, then straight up {_riseBy:0} m (its floor over {arc - _ground:0} m: the tallest thing round it {top - _ground:0.0} m, the lowest ground {lo - _ground:0.0} m), then away");
        onLift?.Invoke(this);
    }

    void StepHooked(float dt)
    {
        _hookT += dt;
        // Three minutes on the hook with no departure, or a lost helicopter, ends the catch all
        // the same.
        if (_ship == null || _ship.Gone || _hookT > 180f) { Gone(); return; }
        var bite = _ship.SlingPoint;
        if (!_hasFrom) { _fromPrev = bite; _hasFrom = true; }
        var shift = bite - _fromPrev; _fromPrev = bite;
        var vel = _eye - _eyePrev;
        // The eye's own swing decays toward the hook's motion, losing about 26% of its difference
        // each second at this rate, so the cage trails the helicopter and settles instead of
        // swinging for ever.
        vel = shift + (vel - shift) * Mathf.Exp(-dt * .3f);
        // Drag grows with speed: at 0.5 m a frame it takes 0.22% off, and past about 227 m a frame
        // it would stop the eye outright.
        vel *= Mathf.Max(0f, 1f - Drag * vel.magnitude);
        // Verlet step: the new position is the last step's motion plus gravity, g·dt² (at dt 0.016
        // that is about 2.5 mm of drop per frame), so the velocity is never stored apart from the
        // two positions.
        _eyePrev = _eye; _eye += vel + Vector3.down * (9.81f * dt * dt);
        var d = _eye - bite; float far = d.magnitude;
        // The line is a rope, not a rod: it can go slack but never stretch past the length it had
        // when it was hooked.
        if (far > _len) _eye = bite + d / far * _len;
        // The roof on the ground, and the link with the slack taken up: off the ground from there.
        float floor = _ground + RoofLocal, ceiling = floor + _slingH;
        if (!_off)
        {
            // Until it is off the ground the eye is held straight over the cage and may only move
            // up and down, so slack can be taken up without dragging the cage sideways.
            var c = _cage.position; _eye.x = c.x; _eye.z = c.z; _eyePrev.x = c.x; _eyePrev.z = c.z;
            if (_eye.y <= floor + LinkRest) { _eye.y = floor + LinkRest; _eyePrev.y = _eye.y; }
            // The moment it leaves the ground the cage's pose is kept in `_p0` and `_q0`;
            // `Carried`, `Ghost`, `FloorUnder` and the riders all measure from it, so it must be
            // taken before the cage first moves.
            if (_eye.y >= ceiling) { _eye.y = ceiling; _eyePrev = _eye; _off = true; _p0 = _cage.position; _q0 = _cage.rotation; _ship.slingSpeed = LiftOff;
                Unblock();
                SwingSfx.Scene("impact_steel", _cage.position, .5f, 12f, 22000f);
                Say("the slack taken up: off the ground");
            }
            else { DrawRig(bite, _eye, true); return; }
        }
        // While it is still rising the eye is never let below the level it left the ground at, so
        // a dip in the helicopter cannot set the cage back down.
        if (!_leaving && _eye.y < ceiling) { _eye.y = ceiling; _eye.x = _eyePrev.x; _eye.z = _eyePrev.z; }
        var v = bite - _eye;
        // The tilt toward the line fades in over the first 1.2 m above lift-off, so the cage
        // leaves the ground level and only then hangs from the line.
        float fade = Mathf.Clamp01((_eye.y - ceiling) / 1.2f);
        var q = (v.sqrMagnitude > .01f ? Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, v.normalized), .9f * fade) : Quaternion.identity) * Quaternion.Euler(0f, _cageYaw, 0f);
        // The cage hangs below the eye by its roof height plus the sling height, turned with the
        // line, so the four corner lines keep their length.
        _cage.SetPositionAndRotation(_eye - q * new Vector3(0, RoofLocal + _slingH, 0), q);
        SwingReplay.Touch(_cage);
        DrawRig(bite, _eye, true);
        if (_leaving) return;
        _ship.slingSpeed = Mathf.Lerp(LiftOff, LiftFast, Mathf.Clamp01((_eye.y - ceiling) / 8f));
        // It leaves once within a metre of the planned height, or on a timeout: at a 9 m rise it
        // waits 14 + 4.5 = 18.5 s at most.
        if (_eye.y >= _riseTo.y - 1f || _hookT > 14f + _riseBy / 2f ) { _leaving = true;
            // The escape load is the drop from helicopter to cage plus a metre, so the flight away
            // keeps room for the load hanging under her.
            _ship.escapeLoad = Mathf.Max(0f, _ship.Position.y - _cage.position.y) + 1f; _ship.escapeLow = WaterLow;
            _ship.Escape(_away); Say($"clear of everything round it ({_eye.y - ceiling:0} m up): away with it, its floor {WaterLow:0} m over the water, {_ship.escapeLoad:0} m under her"); }
    }

    void Gone()
    {
        state = State.Away;
        Say("gone with its helicopter");
        onAway?.Invoke(this);
        Strike();
    }

    /// <summary>The top of the tallest thing and the lowest ground round a point, sampled on rings out to `r`.</summary>
    static void ClearOf(Vector3 c, float r, out float lo, out float hi)
    {
        lo = hi = SwingStoryDamChopper.RoofsAlong(c, Vector3.zero, 0f);
        for (float d = 3.5f; d <= r + .01f; d += 3.5f)
            for (int k = 0; k < 8; k++)
            {
                float a = (k * 45f + d * 11f) * Mathf.Deg2Rad;
                float y = SwingStoryDamChopper.RoofsAlong(c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d, Vector3.zero, 0f);
                if (y > hi) hi = y;
                if (y < lo) lo = y;
            }
    }

    void MakeLine()
    {
        if (_rig != null) return;
        Materials();
        _rig = new GameObject("Sling~nomerge").transform;
        _rig.SetParent(transform, false);
        _line = SwingPrimitives.Create(_rig, "Line", PrimitiveType.Cylinder, _lineMat);
        _hook = new GameObject("Hook").transform;
        _hook.SetParent(_rig, false);
        Box(_hook, -.08f, .08f, .2f, HookTop, -.055f, .055f, _hookMat, "Block");
        Box(_hook, -.02f, .02f, .05f, .2f, -.02f, .02f, _frame, "Shank");
        Box(_hook, -.02f, .09f, .01f, .05f, -.02f, .02f, _frame, "Bite");
        Box(_hook, .06f, .09f, .03f, .1f, -.02f, .02f, _frame, "Bite");
        for (int i = 0; i < 4; i++)
        {
            _cables[i] = SwingPrimitives.Create(_rig, "Cable", PrimitiveType.Cylinder, _cableMat);
            _cables[i].gameObject.SetActive(false);
        }
        _hookLink = new GameObject("Link").transform;
        _hookLink.SetParent(_hook, false);
        Link(_hookLink, Vector3.zero, Quaternion.Euler(0f, 90f, 0f));
        _hookLink.gameObject.SetActive(false);
        SwingReplay.Adopt(_rig.gameObject);
    }

    /// <summary>The line from the ship down to the hook at `bite`, and with `sling` the four corner lines from the hook to the cage.</summary>
    void DrawRig(Vector3 from, Vector3 bite, bool sling)
    {
        if (_line == null) return;
        var x = from - bite; float len = x.magnitude;
        var dir = len > .01f ? x / len : Vector3.up;
        var block = bite + dir * HookTop;
        var run = block - from; float runLen = Mathf.Max(.01f, run.magnitude);
        _line.SetPositionAndRotation((from + block) * .5f, Quaternion.FromToRotation(Vector3.up, run / runLen));
        _line.localScale = new Vector3(Bar, runLen * .5f, Bar);
        _hook.SetPositionAndRotation(bite, Quaternion.FromToRotation(Vector3.up, dir) * Quaternion.Euler(0f, _cageYaw, 0f));
        if (_hookLink != null && _hookLink.gameObject.activeSelf != sling) _hookLink.gameObject.SetActive(sling);
        float hw = _size.x * .5f, hl = _size.z * .5f, lug = RoofLocal + LugUp;
        for (int i = 0; i < 4; i++)
        {
            var cable = _cables[i]; if (cable == null) continue;
            if (cable.gameObject.activeSelf != sling) cable.gameObject.SetActive(sling);
            if (sling && _cage != null)
                Span(cable, _cage.TransformPoint((i & 1) == 0 ? -hw : hw, lug, (i & 2) == 0 ? -hl : hl), bite, true);
        }
    }

    void DropLine()
    {
        _lineOut = false; _paid = 0f;
        if (_rig != null) { SwingReplay.Ghost(_rig.gameObject); Destroy(_rig.gameObject); }
        _rig = null; _line = null; _hook = null; _hookLink = null;
        for (int i = 0; i < 4; i++) _cables[i] = null;
        // The slack sling shows again only on a cage still standing caged.
        if (_slack != null && state == State.Caged) _slack.gameObject.SetActive(true);
    }
}
}
