/*
 * Make builds the skinned body, adds this component, creates a rig whose ground is always its own
 * current height, resets it and wires up the gore body. Each frame Update ticks the rig's action
 * timers and stops early while the cat is carried or limp. Otherwise it moves the cat by a leap,
 * route or pacing, unless the cat is driven from outside or bound. It then steps the rig at the
 * rate lod allows and applies it to the skin. Orders only set rig fields or the movement state
 * Move reads. Rig positions are local to _frame while riding, and World and Local convert them.
 * Ray caches the player's shot once per frame for hit tests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// A big cat in the scene: the procedural rig (SwingBigCatRig) posing the skinned body
    /// (SwingBigCatBody), a gore body for hits, and what the cat is told to do: rest in a pose,
    /// walk a route, pace, leap, ride a cage, or be driven from outside as a giant's form.
    /// Positions are in metres, in the frame it rides when it rides one, else in the world.
    /// </summary>
    public sealed class SwingBigCat : MonoBehaviour
    {
        /// <summary>
        /// Multiplies Middle before it is passed to SwingBystanders.HiddenFromView.
        /// </summary>
        private const float U = 6.76f;

        // SwingBigCatBody keeps a body kit for each kind, by its number.
        public enum Kind { Lion, Lioness, Tiger, House, Panther }

        /// <summary>Resting poses, in the rig's order (DoStand .. DoEat).</summary>
        public enum Doing { Stand, Sit, Lie, Sleep, Crouch, Eat }

        public Kind kind;
        /// <summary>Rounds pass through when false.</summary>
        public bool shootable = true;
        public bool Attacking;
        /// <summary>0 poses every frame, 1 every second frame, 2 and up every fourth.</summary>
        public int lod;
        /// <summary>Grabs the cat can still wrench itself out of.</summary>
        public int holds = 3;
        /// <summary>
        /// Invoked through WentDown, at most once until Free or recovery in Update clears _wasDown.
        /// </summary>
        public Action<SwingBigCat> onDown;

        private SwingBigCatRig _rig;
        private SwingBigCatBody _skin;
        private SwingGoreBody _gore;
        /// <summary>
        /// _face is NaN while no facing is fixed; Face sets it, Undrive sets it back to NaN, and
        /// both Drive and idle Move read it.
        /// </summary>
        private float _scale, _size, _face = float.NaN, _lodDt, _heldFor, _tangleUntil, _spareUntil, _waitUntil;
        private Doing _doing;
        private Transform _frame;
        private readonly List<Vector3> _route = new List<Vector3>(8);
        private int _ri, _paceTo, _bound, _webs, _swipeSide;
        private bool _run, _pacing, _arrived = true, _driven, _airWas, _away, _wasDown;
        private Vector3 _paceA, _paceB, _lFrom, _lTo;
        /// <summary>
        /// _lT below zero means no leap is under way; Leaping and Move test it.
        /// </summary>
        private float _lT = -1f, _lFor;
        private Action _lDone;
        private Func<Vector3> _look;

        // ------------------------------------------------------------------ making

        public static SwingBigCat Make(Kind k, Transform parent, Vector3 at, float yaw, int seed, float scale = 1f)
        {
            var go = new GameObject("Big cat (" + k + ")");
            // The parent keeps world placement, and the position and yaw below are set in world
            // space.
            if (parent != null) go.transform.SetParent(parent, true);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            // The body first: a kind it can't make throws before the cat is live.
            var skin = new SwingBigCatBody(go.transform, k, scale);
            var cat = go.AddComponent<SwingBigCat>();
            cat.kind = k;
            cat._scale = scale;
            cat._size = scale;
            var a = SwingBigCatRig.Anatomy.Of(k);
            cat._rig = new SwingBigCatRig(a, cat._size, seed);
            // The ground query ignores the point and returns the rig's own height, so the feet
            // stay level with the body wherever it goes.
            cat._rig.ground = p => cat._rig.C.y;
            cat._rig.Reset(at, yaw);
            cat._skin = skin;
            // Poses the bones once, with no frame, before the first Update runs.
            cat._skin.Apply(cat._rig, null);
            cat.MakeGore(a);
            return cat;
        }

        /// <summary>Nose to rump at scale 1, in metres.</summary>
        public static float LengthOf(Kind k)
        {
            var a = SwingBigCatRig.Anatomy.Of(k);
            // For example, with len 1, neck 0.3 and head 0.2 the result is 0.97 + 0.3 + 0.2 =
            // 1.47.
            return 0.97f * a.len + a.NeckLen + a.HeadLen;
        }

        private void MakeGore(SwingBigCatRig.Anatomy a)
        {
            string what = "a " + kind.ToString().ToLowerInvariant();
            float s = _size;
            // Lengths scale linearly with size while mass scales with its cube, so size 2 gives
            // eight times the kg.
            _gore = new SwingGoreBody(SwingBodyPlan.Quadruped(what, LengthOf(kind) * s, a.hgt * s, a.TailLen * s, a.kg * s * s * s), transform, what, -1f)
            {
                keeper = this,
                coat = _skin.CoatAt(SwingBigCatRig.Chest)
            };
            Vector3 skull = new Vector3(0f, 0.036f, 0.105f) * (a.head * _skin.Unit);
            // The skull offset is scaled by the anatomy's head size times the skin's unit.
            _gore.ReadNodes = n => SwingBigCatBody.ReadJoints(_skin.bones, skull, n);
            _gore.Skin = _skin.Renderer;
            _gore.HitTest = HitPart;
            for (int i = 0; i < SwingBigCatRig.Count; i++)
                if (SwingBigCatBody.GoreSeg(i, out int from, out int to, out bool trunk)) _gore.Drive(_skin.bones[i], from, to, trunk);
            _gore.OnDied = (g, his) => WentDown();
            // Going limp counts as going down. Recovering while alive clears knocked and resets
            // the rig at the gore's current root, converted into frame space, and its facing.
            _gore.OnLimp = (g, limp) => { if (limp) WentDown(); else if (!g.Dead) { _rig.knocked = false; _rig.Reset(Local(g.RootNow), g.FacingNow); } };
            // The Unity null test skips the Destroy once this component is already destroyed.
            _gore.OnGone = g => { if (this != null) Destroy(gameObject); };
        }

        private bool HitPart(Vector3 a, Vector3 b, out float t, out int part, out Vector3 at, out Vector3 normal)
        {
            // part stays 2 when the struck bone maps to no gore segment.
            part = 2;
            // The shot misses while the cat is unshootable, inside a Spare window, or hidden.
            if (!shootable || Time.time < _spareUntil || !_skin.Shown)
            {
                t = 0f; at = a; normal = Vector3.up;
                return false;
            }
            if (!_skin.Hit(a, b, 0f, out t, out _, out at, out int bone, out normal)) return false;
            if (SwingBigCatBody.GoreSeg(bone, out _, out int to, out _)) part = to;
            return true;
        }

        private void WentDown()
        {
            // Keeps onDown to one call per time down.
            if (_wasDown) return;
            _wasDown = true;
            onDown?.Invoke(this);
        }

        // ------------------------------------------------------------------ what it is

        public SwingGoreBody Gore => _gore;
        public Transform[] Bones => _skin != null ? _skin.bones : null;
        public float Scale => _scale;
        /// <summary>
        /// Being bound counts as down even though the gore body is unharmed.
        /// </summary>
        public bool Down => _gore == null || _gore.Dead || _gore.Gone || _gore.Knocked || _bound > 0;
        public bool KilledByHim => _gore != null && _gore.KilledByHim;
        public bool LastHitByHim => _gore != null && _gore.LastHitByHim;
        public bool Arrived => _arrived;
        public bool Leaping => _lT >= 0f;
        public bool Tangled => Time.time < _tangleUntil;
        public bool Ridden => _frame != null;
        public int Webs => _webs;
        public Vector3 Feet => World(_rig.C);
        /// <summary>
        /// While riding, the frame's own yaw is added to the rig's heading.
        /// </summary>
        public float Yaw => _rig.heading + (_frame != null ? _frame.eulerAngles.y : 0f);
        /// <summary>
        /// While limp, the gore body's own middle is used; otherwise the midpoint of the pelvis and
        /// chest bones.
        /// </summary>
        public Vector3 Middle => _gore != null && _gore.Limp ? _gore.Middle : (_skin.bones[SwingBigCatRig.Pelvis].position + _skin.bones[SwingBigCatRig.Chest].position) * 0.5f;
        public Vector3 Mouth => _skin.bones[SwingBigCatRig.Jaw].position;
        /// <summary>How much of its stride it has: none lying down, all of it on its feet.</summary>
        public float MoveK => 1f - _rig.Lying;

        private Vector3 World(Vector3 p) => _frame != null ? _frame.TransformPoint(p) : p;
        private Vector3 Local(Vector3 p) => _frame != null ? _frame.InverseTransformPoint(p) : p;

        // ------------------------------------------------------------------ orders

        public void Do(Doing d) { _doing = d; _route.Clear(); _pacing = false; }
        public void Show(bool on) { _skin.Show(on); }
        public void LookAt(Func<Vector3> at) { _look = at; }
        public void Face(float yaw) { _face = yaw; }
        /// <summary>
        /// The strike point is stored in rig space, local to the frame while riding.
        /// </summary>
        public void StrikeAt(bool on, Vector3 at) { _rig.strikeOn = on; _rig.strikeAt = Local(at); }

        public void Place(Vector3 at, float yaw)
        {
            _route.Clear(); _pacing = false; _lT = -1f; _arrived = true;
            _rig.Reset(at, yaw);
        }

        public void Walk(IList<Vector3> route, bool run)
        {
            _route.Clear();
            for (int i = 0; i < route.Count; i++) _route.Add(route[i]);
            // An empty route counts as arrived at once.
            _ri = 0; _run = run; _pacing = false; _arrived = _route.Count == 0; _doing = Doing.Stand;
        }

        /// <summary>
        /// _paceTo starts at 1, so the first leg heads for b.
        /// </summary>
        public void Pace(Vector3 a, Vector3 b) { _paceA = a; _paceB = b; _pacing = true; _paceTo = 1; _route.Clear(); _doing = Doing.Stand; }

        public void Leap(Vector3 to, float seconds, Action done)
        {
            // The floor of 0.1 seconds keeps Move's division by _lFor finite. Heading is atan2 of
            // x over z, so a target straight along +z gives 0 degrees and one along +x gives 90.
            _lFrom = _rig.C; _lTo = to; _lFor = Mathf.Max(0.1f, seconds); _lT = 0f; _lDone = done;
            _route.Clear(); _pacing = false; _arrived = false;
            _rig.heading = Mathf.Atan2(to.x - _lFrom.x, to.z - _lFrom.z) * Mathf.Rad2Deg;
        }

        /// <summary>Onto a moving frame (a cage, a truck bed): from now on it stands in that frame's space.</summary>
        public void Ride(Transform frame, Vector3 local, float yaw)
        {
            _frame = frame; _route.Clear(); _pacing = false; _lT = -1f; _arrived = true;
            // local and yaw are in the frame's space from here on.
            _rig.Reset(local, yaw);
        }

        /// <summary>Off the frame, back into the world where it stands.</summary>
        public void Off()
        {
            if (_frame == null) return;
            // Rebase must run while _frame is still set, because it needs the frame's pose to
            // carry the rig into world space.
            _rig.Rebase(_frame.rotation, _frame.position);
            _frame = null;
        }

        public void Drive(Vector3 at, Vector3 vel, bool air)
        {
            _driven = true; _route.Clear(); _pacing = false;
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            // at is a world position, converted into rig space.
            _rig.C = Local(at);
            // Speed is divided by size (at least 0.1), so the same velocity reads as a slower
            // stride on a larger cat.
            _rig.speed = flat.magnitude / Mathf.Max(0.1f, _size);
            if (!float.IsNaN(_face)) _rig.heading = _face;
            else if (flat.sqrMagnitude > 0.04f) _rig.heading = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            // Landing is taken on the frame air turns false, with the downward speed: vel.y of -5
            // gives Land(5), and a rising landing gives 0.
            if (_airWas && !air) _rig.Land(Mathf.Max(0f, -vel.y));
            _rig.air = air; _airWas = air;
        }

        public void Undrive() { _driven = false; _rig.air = false; _airWas = false; _rig.speed = 0f; _face = float.NaN; }
        public void Turn(float rearLag, float lead) { _rig.rearLag = rearLag; _rig.lookLead = lead; }
        /// <summary>
        /// Coil time is at least 0.05 seconds.
        /// </summary>
        public void Coil(float seconds, float deep) { _rig.coilT = 0f; _rig.coilFor = Mathf.Max(0.05f, seconds); _rig.coilDeep = deep; }
        public void Spring() { _rig.coilT = -1f; _rig.gather = 0f; }
        /// <summary>
        /// Rising at 10 gives an arc pitch of -25 degrees, and rising at 20 is clamped to -35.
        /// </summary>
        public void Flight(float vUp, bool pounce, float ease) { _rig.pounceAir = pounce ? Mathf.Clamp01(ease) : 0f; _rig.arcPitch = Mathf.Clamp(-vUp * 2.5f, -35f, 35f); }

        public void Cling(bool on, float pitch, float cycles, float climbing)
        {
            _rig.cling = on ? 1f : 0f; _rig.clingPh = cycles; _rig.clingGo = climbing;
            Vector3 fwd = Quaternion.Euler(-pitch, Yaw, 0f) * Vector3.forward;
            // The cling normal points back out of the face, against the pitched forward direction.
            _rig.clingN = -fwd;
            // The chest target sits ahead of the feet by ClingOff along the pitched forward
            // direction.
            _rig.clingAt = Feet + fwd * ClingOff(pitch);
        }

        /// <summary>How far the chest stands off a face it climbs, for that face's pitch.</summary>
        public float ClingOff(float pitch) => SwingBigCatRig.ClingChestOff * _rig.A.hgt * _size * Mathf.Lerp(1f, 0.8f, Mathf.Abs(Mathf.Sin(pitch * Mathf.Deg2Rad)));

        /// <summary>
        /// With no side given, _swipeSide is toggled and its new value used, so calls alternate 1,
        /// 0, 1; an explicit side is clamped to 0 or 1.
        /// </summary>
        public void Swipe(int side = -1) { if (side < 0) side = _swipeSide ^= 1; _rig.swipeT[Mathf.Clamp(side, 0, 1)] = 0f; }
        public void Bite() { _rig.biteT = 0f; }
        public void Pin(float from = 0f) { _rig.pinT = Mathf.Max(0f, from); }
        public void Give(float down) { _rig.Land(down); }
        public void RoarWind(float k) { _rig.roarWind = Mathf.Clamp01(k); }
        public void StalkLow(bool on) { _rig.stalkLow = on; }

        public void Flinch(Vector3 from, float k)
        {
            Vector3 d = Feet - from; d.y = 0f;
            // Only the horizontal direction away from the source counts; a source straight above
            // gives Vector3.back.
            d = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.back;
            _rig.flinchT = 0f; _rig.flinchDir = d;
            _rig.Jolt(d, 0, 0.3f * k);
        }

        /// <summary>
        /// Pitch falls with size: size 4 gives 1/sqrt(4) = 0.5, and sizes below 0.3 are treated as
        /// 0.3; the range is 20 times size.
        /// </summary>
        public void Growl() { Growled(); SwingSfx.Animal("big_cat_growl", Mouth, 1f, 20f * _size, 1f / Mathf.Sqrt(Mathf.Max(0.3f, _size)), 0.8f); }
        public void Growled() { _rig.snarl = 1f; }
        public void Roar() { _rig.open = 1f; _rig.roarYaw = _rig.heading; SwingSfx.Animal("big_cat_roar", Mouth, 1f, 60f * _size, 1f / Mathf.Sqrt(Mathf.Max(0.3f, _size)), 2f); }

        public bool Struck(float nx, float nz, float force, float up, bool lethal, Vector3 at, string by, bool his = true)
        {
            // Nothing happens without a gore body or when the gore body refuses the hit.
            if (_gore == null || !_gore.Struck(nx, nz, force, up, lethal, at, by, his)) return false;
            // A force of 100 jolts at 0.5, and forces of 200 and above jolt at the full 1.
            _rig.Jolt(new Vector3(nx, 0f, nz), 0, Mathf.Clamp01(force / 200f));
            return true;
        }

        /// <summary>A web landed on it: counted, and it flinches from it.</summary>
        public void Webbed() { _webs++; Flinch(Middle - Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward, 1f); }
        /// <summary>
        /// rig bound 2 marks a tangle; Update clears it once the time passes and the cat isn't
        /// bound.
        /// </summary>
        public void Tangle(float seconds, Vector3 from) { _tangleUntil = Time.time + seconds; _rig.bound = 2; Flinch(from, 1.5f); }
        /// <summary>
        /// A bound cat counts as down and loses its route, pacing and leap.
        /// </summary>
        public void Bind(bool web) { _bound = 1; _rig.bound = 1; _route.Clear(); _pacing = false; _lT = -1f; WentDown(); }
        /// <summary>
        /// Clearing _wasDown lets the next time down fire onDown again.
        /// </summary>
        public void Free() { _bound = 0; _rig.bound = 0; _tangleUntil = 0f; _wasDown = false; }
        /// <summary>Rounds pass by it for a moment (a shot at something at its side).</summary>
        public void Spare(float seconds) { _spareUntil = Time.time + seconds; }

        /// <summary>Gone now, body and all.</summary>
        public void Strike()
        {
            // OnGone is cleared before Dispose so its Destroy handler stays out of this teardown.
            if (_gore != null && !_gore.Gone) { _gore.OnGone = null; _gore.Dispose(); }
            _skin?.Dispose();
            Destroy(gameObject);
        }

        /// <summary>Gone once nobody sees: a body lies until it is swept, a live cat slips out of view.</summary>
        public void PutAway() { _away = true; _driven = false; if (_gore != null && _gore.Dead) SwingAnimals.Died(_gore); }

        // ------------------------------------------------------------------ the frame

        private void Update()
        {
            if (_rig == null) return;
            float dt = Time.deltaTime, now = Time.time;
            if (_away && (_gore == null || _gore.Gone || (!_gore.Dead && SwingBystanders.HiddenFromView(Middle * U)))) { Strike(); return; }
            // Each timer idles at -1, counts up once started at 0, and returns to -1 after its
            // span.
            Tick(ref _rig.coilT, _rig.coilFor, dt);
            Tick(ref _rig.swipeT[0], SwingBigCatRig.SwipeFor, dt);
            Tick(ref _rig.swipeT[1], SwingBigCatRig.SwipeFor, dt);
            Tick(ref _rig.biteT, SwingBigCatRig.BiteFor, dt);
            Tick(ref _rig.pinT, SwingBigCatRig.PinFor, dt);
            Tick(ref _rig.flinchT, SwingBigCatRig.FlinchFor, dt);
            // A full snarl fades in 1.25 seconds and a fully open mouth closes in 2.
            _rig.snarl = Mathf.MoveTowards(_rig.snarl, 0f, dt * 0.8f);
            _rig.open = Mathf.MoveTowards(_rig.open, 0f, dt * 0.5f);
            if (_rig.bound == 2 && now >= _tangleUntil && _bound == 0) _rig.bound = 0;
            if (_gore != null && _gore.Carried)
            {
                _heldFor += dt;
                // After 2.5 seconds held, a living cat spends one hold to be let down and growls;
                // with the default 3 it escapes three times. Posing stops while it is carried.
                if (_heldFor > 2.5f && holds > 0 && !_gore.Dead) { holds--; _heldFor = 0f; _gore.LetDown(Vector3.up); Growl(); }
                return;
            }
            _heldFor = 0f;
            bool limp = _gore != null && (_gore.Dead || _gore.Limp);
            _rig.dead = _gore != null && _gore.Dead;
            _rig.knocked = limp && !_rig.dead;
            // While limp or dead this returns before stepping, so neither the rig nor the skin is
            // posed by this component.
            if (limp) return;
            // Being up and unbound again ends the time down.
            if (_wasDown && _bound == 0) _wasDown = false;
            if (!_driven && _bound == 0) Move(dt);
            _rig.lookOn = _look != null;
            if (_look != null) _rig.lookAt = Local(_look());
            _lodDt += dt;
            int every = lod <= 0 ? 1 : lod == 1 ? 2 : 4;
            // lod 1 poses only on even frames and lod 2 on every fourth. The skipped frames' time
            // builds up in _lodDt, so at 60 fps lod 2 steps 15 times a second by about 0.067
            // seconds each.
            if (Time.frameCount % every != 0) return;
            _rig.Step(_lodDt, now);
            _lodDt = 0f;
            _skin.Apply(_rig, _frame);
        }

        private static void Tick(ref float t, float span, float dt)
        {
            if (t < 0f) return;
            t += dt;
            // Passing the span resets the timer to -1, so a timer started at 0 with span 0.5 runs
            // for about half a second.
            if (t > span) t = -1f;
        }

        /// <summary>Its own walking: a leap in flight, the route, the pacing, or still in its pose.</summary>
        private void Move(float dt)
        {
            if (_lT >= 0f)
            {
                _lT += dt;
                float u = Mathf.Clamp01(_lT / _lFor);
                float h = Mathf.Max(0.3f * _size, 0.25f * (_lTo - _lFrom).magnitude);
                // The arc peaks at h halfway, since 4u(1-u) is 1 at u 0.5. An 8 metre leap gives h
                // = 2, so the cat is 2 up at mid-flight; short leaps still rise at least 0.3 times
                // size.
                _rig.C = Vector3.Lerp(_lFrom, _lTo, u) + Vector3.up * (4f * h * u * (1f - u));
                _rig.air = u < 1f; _rig.airT = _lT; _rig.pounceAir = 1f;
                _rig.speed = (_lTo - _lFrom).magnitude / _lFor / _size;
                if (u >= 1f)
                {
                    _lT = -1f; _rig.Land(2f); _rig.speed = 0f; _arrived = true;
                    // The callback is cleared before it runs, so a new Leap ordered inside it
                    // keeps its own callback.
                    Action done = _lDone; _lDone = null; done?.Invoke();
                }
                return;
            }
            Vector3 to; bool going = false; float pace = 1.3f * _size;
            // A route takes precedence over pacing, and pacing waits out _waitUntil; with neither,
            // the target is where the cat stands.
            if (_route.Count > 0 && _ri < _route.Count) { to = _route[_ri]; going = true; if (_run) pace = 6f * _size; }
            else if (_pacing && Time.time >= _waitUntil) { to = _paceTo == 0 ? _paceA : _paceB; going = true; pace = 0.9f * _size; }
            else to = _rig.C;
            _rig.doing = going ? SwingBigCatRig.DoStand : (int)_doing;
            // While idle or more than half lying, speed eases to zero at 3 per second and heading
            // snaps to any fixed facing.
            if (!going || MoveK < 0.5f) { _rig.speed = Mathf.MoveTowards(_rig.speed, 0f, 3f * dt); if (!float.IsNaN(_face)) _rig.heading = _face; return; }
            Vector3 d = to - _rig.C; d.y = 0f;
            float left = d.magnitude;
            // Within 0.15 times size of the target, pacing swaps ends and pauses 1.5 to 4 seconds,
            // and a route advances and is marked arrived after its last point.
            if (left < 0.15f * _size)
            {
                if (_pacing && _route.Count == 0) { _paceTo ^= 1; _waitUntil = Time.time + UnityEngine.Random.Range(1.5f, 4f); }
                else if (++_ri >= _route.Count) { _route.Clear(); _arrived = true; }
                return;
            }
            // Turns at most 180 degrees a second toward the target.
            _rig.heading = Mathf.MoveTowardsAngle(_rig.heading, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 180f * dt);
            // The step never overshoots the target, and height moves by the same fraction of the
            // remaining distance.
            float step = Mathf.Min(left, pace * dt);
            Vector3 c = _rig.C + d / left * step;
            c.y = Mathf.Lerp(_rig.C.y, to.y, step / left);
            _rig.C = c;
            _rig.speed = pace / _size;
        }

        private void OnDestroy()
        {
            if (_gore != null && !_gore.Gone) { _gore.OnGone = null; _gore.Dispose(); }
        }

        // ------------------------------------------------------------------ the player's shots

        /// <summary>
        /// The player's shot this frame, read once per frame from the fire button and the view:
        /// where it starts, which way it goes, and whether it passes a point.
        /// </summary>
        public static class Ray
        {
            public static bool Fired;
            public static Vector3 From, Dir;
            private static int _frame = -1;

            public static void Read()
            {
                // Reads only once per frame; without a camera, From and Dir keep the last values
                // read.
                if (Time.frameCount == _frame) return;
                _frame = Time.frameCount;
                Camera cam = Camera.main;
                Fired = cam != null && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
                if (cam == null) return;
                From = cam.transform.position;
                Dir = cam.transform.forward;
            }

            /// <summary>The shot passes within r of p, with nothing solid before it but what
            /// hangs under root; t is the distance along it, at the nearest point.</summary>
            public static bool Hits(Vector3 p, float r, Transform root, out float t, out Vector3 at)
            {
                t = Vector3.Dot(p - From, Dir);
                at = From + Dir * t;
                // t is the distance along the shot to the point nearest p; the shot misses if that
                // point is behind the camera or farther than r from p.
                if (!Fired || t <= 0f || (at - p).sqrMagnitude > r * r) return false;
                // Only the first t - r is checked for blockers: for a point 10 ahead with r 0.5,
                // colliders in the first 9.5 block the shot unless they sit under root.
                if (Physics.Raycast(From, Dir, out RaycastHit h, Mathf.Max(0f, t - r), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    && (root == null || !h.collider.transform.IsChildOf(root))) return false;
                return true;
            }
        }
    }
}
