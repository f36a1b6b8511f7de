/*
 * Drives a scripted character on top of a procedural rig: it walks lists of marks, follows timed
 * key paths, turns, looks at things, plays recorded takes and poses its arms, and it switches to a
 * physics ragdoll when knocked, shot, struck, carried or thrown. Each frame LateUpdate runs one
 * physical mode, checked in the order carried, down, heaved, take. When none applies, the walking
 * path turns speed, facing and walk phase into a SwingRivalAnim pose, and Act then layers
 * breathing, gaze and arm poses over it. Positions are kept in actor units in Feet; they are
 * multiplied by U whenever they go to the ragdoll, the animation or city ground queries, and
 * divided by U on the way back. Enabled actors register in the static All list, which the static
 * hit queries Hit, Near, Cone and Ring scan. Actors cloned from a twin share one reference-counted
 * Wardrobe of materials and textures, and the last one destroyed frees it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Runs its LateUpdate at execution order 40, after scripts with a lower order in the same
    /// frame, and writes the rig's bones there. Create disables the rig component, so the rig's own
    /// per-frame code does not run alongside this posing.
    /// </summary>
    [DefaultExecutionOrder(40)]
    public sealed class SwingActor : MonoBehaviour, SwingLockOn.IThing
    {
        /// <summary>
        /// Registry of enabled actors, filled by OnEnable and emptied by OnDisable. Show(false) on
        /// a standing actor disables it, which drops it from this list and from every static query
        /// that scans it.
        /// </summary>
        public static readonly List<SwingActor> All = new List<SwingActor>(8);

        /// <summary>
        /// Ground position in actor units; the rig, the ragdoll and the city queries work in these
        /// values times U.
        /// </summary>
        public Vector3 Feet { get; private set; }
        /// <summary>
        /// Facing is stored in radians, with 0 looking along +Z (sine gives x, cosine gives z); Yaw
        /// reports it in degrees.
        /// </summary>
        public float Yaw => _facing * Mathf.Rad2Deg;
        public bool Down { get; private set; }

        public SwingProceduralRig Rig => _rig;

        /// <summary>
        /// Uses the rig's head bone when there is one, otherwise a point 1.62 above Feet, the same
        /// eye height Act uses for gaze.
        /// </summary>
        public Vector3 Head
        {
            get
            {
                return _rig != null && _rig.BoneHead != null
                    ? _rig.BoneHead.position
                    : Feet + Vector3.up * 1.62f;
            }
        }

        public Vector3 Chest => Feet + Vector3.up * 1.30f;

        /// <summary>
        /// True once every mark is consumed and the walking speed has decayed below 0.05 units per
        /// second; it does not look at key tracking or takes.
        /// </summary>
        public bool Arrived => _marks.Count == 0 && _speed < 0.05f;
        /// <summary>
        /// All four flags are set together whenever the actor goes down: DownToRound is set only on
        /// the Shot path, DownDead marks a lethal outcome, and DownByHim copies the caller's his
        /// flag.
        /// </summary>
        public bool DownToRound { get; private set; }
        public bool DownDead { get; private set; }
        public bool DownByHim { get; private set; }

        private SwingProceduralRig _rig;
        /// <summary>
        /// Scale between this class's positions and those of the rig animation, the ragdoll and the
        /// city height queries; values are multiplied by it on the way out and divided by it on the
        /// way back.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Per-actor state that SwingRivalAnim.Apply carries between frames for this rig.
        /// </summary>
        private readonly SwingRivalAnim.Memory _mem = new SwingRivalAnim.Memory();
        /// <summary>
        /// Fifteen-node ragdoll used while the actor is carried, heaved or down. Joints fills node
        /// 0 with the pelvis, and node 1 is read back for Body and for the facing after a landing.
        /// </summary>
        private readonly SwingRigRagdoll _rag = new SwingRigRagdoll();
        private static readonly int[] RagMap = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 };
        /// <summary>
        /// One weight for each of the 15 ragdoll nodes, scaling how strongly the carrier's changes
        /// of velocity and spin push that node in CarryStep.
        /// </summary>
        private static readonly float[] Lurch = { 0f, 0.45f, 0.75f, 0.5f, 0.7f, 0.85f, 0.5f, 0.7f, 0.85f, 0.1f, 0.6f, 0.85f, 0.1f, 0.6f, 0.85f };
        /// <summary>
        /// Lower bound on the step rate in LateUpdate, so slow walking still advances the walk
        /// phase by at least this many units per second.
        /// </summary>
        public float slowestSteps = 1f;
        /// <summary>
        /// Default walking speed in actor units per second, used when no per-mark pace is given;
        /// Walk keeps it at 0.2 or more.
        /// </summary>
        private float _pace = 1.3f;
        private Vector3 _moveDir = Vector3.forward;
        /// <summary>
        /// Remaining waypoints, consumed from the front by Move. _paces runs parallel to it and is
        /// popped at the same time, so _paces[0] is the pace toward _marks[0].
        /// </summary>
        private readonly List<Vector3> _marks = new List<Vector3>(8);
        private readonly List<float> _paces = new List<float>(8);
        /// <summary>
        /// Cap in radians per second on the in-place turn toward _faceTo. TurnTo with a duration
        /// recomputes it; Walk and the other TurnTo reset it to 2.4.
        /// </summary>
        private float _turnMax = 2.4f;
        /// <summary>
        /// Time from which the current look target counts. While negative, LookPoint returns
        /// nothing except a gun look.
        /// </summary>
        private float _lookFrom = -1f;
        /// <summary>
        /// Angle in degrees the gaze may be off the facing before a standing actor turns its feet
        /// toward the target.
        /// </summary>
        private float _lookTurnsFeet = 75f;
        private Renderer[] _renderers;
        /// <summary>
        /// Invoked with the fallen actor after each move into Down: Knock, Shot, Struck, Drowned
        /// and a lethal Landed.
        /// </summary>
        public Action<SwingActor> onDown;
        [NonSerialized] public int ordered;

        public Action<Vector3, Vector3, float> notHisRound;

        /// <summary>
        /// _facing is yaw in radians, and _speed is ground speed in actor units per second.
        /// _walkPhase drives the gait, and _phaseWas holds its value at the last Steps call so
        /// footsteps fire on crossings.
        /// </summary>
        private float _facing;
        private float _speed;
        private float _walkPhase;
        private float _phaseWas;
        /// <summary>
        /// Target yaw in radians for in-place turning; Move applies it only once no marks remain.
        /// </summary>
        private float? _faceTo;
        /// <summary>
        /// Signed turn rate in radians per second, which Move moves toward the wanted rate.
        /// </summary>
        private float _turnRate;

        /// <summary>
        /// SmoothDamp times for the gaze of the head and chest; LookSpeed keeps them at no less
        /// than 0.04 and 0.08.
        /// </summary>
        private float _headLag = 0.14f;
        private float _chestLag = 0.42f;
        /// <summary>
        /// Elapsed time of the nod, or negative while no nod is playing.
        /// </summary>
        private float _nodT = -1f;

        /// <summary>
        /// When set, each footstep has an even chance to add a gear rattle at the chest.
        /// </summary>
        public bool gear;
        /// <summary>
        /// When set, walking and key tracking leave Feet.y as it is instead of easing it toward the
        /// ground.
        /// </summary>
        public bool keepHeight;
        /// <summary>
        /// Skin data that garments are cast from; copied from the twin when Create gets none.
        /// </summary>
        private SwingCharacterSkinData _look;
        private Wardrobe _wardrobe;

        /// <summary>
        /// Footstep sound name, volume scale and cutoff that Steps passes to SwingSfx.Scene.
        /// </summary>
        public string stepSound = "footstep";
        public float stepLoud = 1f;
        public float stepCutoff = 22000f;

        /// <summary>
        /// Builds a new GameObject carrying this component and a procedural rig, then dresses it.
        /// With a twin, the twin's rig renderers are paired by index with the new rig's renderers,
        /// leaving out any under the twin's gun root. If the counts match, the new renderers take
        /// the twin's shared materials and both actors join one Wardrobe; a mismatch, or no twin,
        /// falls back to applying look. Place then sets the start pose, so a fresh actor counts one
        /// jump if it is placed more than 0.2 from the origin or turned more than 25 degrees.
        /// </summary>
        public static SwingActor Create(string name, SwingCharacterSkinData look, Vector3 feet, float yawDegrees, SwingActor twin = null)
        {
            GameObject go = new GameObject(name);
            SwingActor actor = go.AddComponent<SwingActor>();
            actor._rig = go.AddComponent<SwingProceduralRig>();
            // The rig is built only if it did not build itself on AddComponent, and it is then
            // disabled so its own update does not compete with this component's posing.
            if (!actor._rig.RigBuilt) actor._rig.BuildRig();
            actor._rig.enabled = false;
            if (twin != null && twin._rig != null)
            {
                Renderer[] theirs = twin._rig.GetComponentsInChildren<Renderer>(true);
                if (twin._gun != null && twin._gun.root != null)
                {
                    List<Renderer> keep = new List<Renderer>(theirs.Length);
                    // The twin's gun renderers are left out so its held prop does not shift the
                    // pairing by index.
                    foreach (Renderer rr in theirs) if (rr != null && !rr.transform.IsChildOf(twin._gun.root)) keep.Add(rr);
                    theirs = keep.ToArray();
                }
                Renderer[] mine = actor._rig.GetComponentsInChildren<Renderer>(true);
                // Pairing is by child order, so materials are shared only when both rigs produced
                // the same number of renderers.
                if (theirs.Length == mine.Length)
                {
                    for (int i = 0; i < mine.Length; i++) mine[i].sharedMaterials = theirs[i].sharedMaterials;
                    // Share counts the twin as the first wearer when it creates the wardrobe; this
                    // increment adds the new actor.
                    actor._wardrobe = Share(twin);
                    actor._wardrobe.wearers++;
                }
                else if (look != null) SwingCharacterSkin.Apply(actor._rig, look);
            }
            else if (look != null) SwingCharacterSkin.Apply(actor._rig, look);
            actor._renderers = go.GetComponentsInChildren<Renderer>(true);
            // The seed also starts the breath phase, so actors created together do not breathe in
            // step.
            actor._seed = UnityEngine.Random.value * 10f;
            actor._breath = actor._seed;
            actor.Place(feet, yawDegrees);
            actor._look = look != null ? look : (twin != null ? twin._look : null);
            if (actor._look != null) SwingGarments.Cast(actor, actor._look);
            return actor;
        }
        /// <summary>
        /// Counts discontinuities: each Place that moves the actor more than 0.2 or turns it more
        /// than 25 degrees, each Show that changes visibility, and each PlayTake.
        /// </summary>
        internal int Jumps { get; private set; }

        /// <summary>
        /// The Contains check prevents a second entry when the component is enabled again.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        /// <summary>
        /// Returns the twin's existing wardrobe. On first use it instead gathers every material,
        /// texture, normal map and mask from the twin's material and accessory slots into a new
        /// wardrobe with one wearer; the implicit bool test skips null and destroyed objects. The
        /// slot arrays are then nulled, so the slots no longer list these objects and the wardrobe
        /// alone decides when they are destroyed. Textures go to own, while normals and masks go to
        /// maps, which OnDestroy may hand back to SwingCharacterSkin instead of destroying.
        /// </summary>
        private static Wardrobe Share(SwingActor first)
        {
            if (first._wardrobe != null) return first._wardrobe;
            Wardrobe it = new Wardrobe { wearers = 1 };
            SwingCharacterMaterialSlot[] mslots = first.GetComponentsInChildren<SwingCharacterMaterialSlot>(true);
            for (int i = 0; i < mslots.Length; i++)
            {
                SwingCharacterMaterialSlot s = mslots[i];
                if (s.materials != null) foreach (Material m in s.materials) if (m) it.mats.Add(m);
                if (s.textures != null) foreach (Texture2D t in s.textures) if (t) it.own.Add(t);
                if (s.normals != null) foreach (Texture2D t in s.normals) if (t) it.maps.Add(t);
                if (s.masks != null) foreach (Texture2D t in s.masks) if (t) it.maps.Add(t);
                s.materials = null; s.textures = null; s.normals = null; s.masks = null;
            }
            SwingCharacterAccessorySlot[] aslots = first.GetComponentsInChildren<SwingCharacterAccessorySlot>(true);
            for (int i = 0; i < aslots.Length; i++)
            {
                SwingCharacterAccessorySlot s = aslots[i];
                if (s.materials != null) foreach (Material m in s.materials) if (m) it.mats.Add(m);
                s.materials = null;
            }
            first._wardrobe = it;
            return it;
        }

        /// <summary>
        /// Uncasts garments, then releases this actor's share of the wardrobe; only the last wearer
        /// destroys anything. Example: a twin and a clone share a wardrobe with 2 wearers.
        /// Destroying the clone leaves 1 and frees nothing; destroying the twin then reaches 0 and
        /// frees every material and owned texture, while maps go through SwingCharacterSkin.Shared
        /// to choose between TakeOff and Destroy.
        /// </summary>
        private void OnDestroy()
        {
            SwingGarments.Uncast(this);
            Wardrobe w = _wardrobe;
            _wardrobe = null;
            if (w == null || --w.wearers > 0) return;
            foreach (Material m in w.mats) if (m) Destroy(m);
            foreach (Texture2D t in w.own) if (t) Destroy(t);
            foreach (Texture2D t in w.maps) if (t)
                {
                    if (SwingCharacterSkin.Shared(t)) SwingCharacterSkin.TakeOff(t);
                    else Destroy(t);
                }
        }

        /// <summary>
        /// Teleports the actor and cancels all motion. Any carry is released, the heave and blend
        /// are dropped, and the marks, key tracking, speed, pending turn and turn rate are cleared.
        /// The gaze smoothing is zeroed so the head does not swing in from the old pose. The jump
        /// test runs first, while Feet and _facing still hold the old values.
        /// </summary>
        public void Place(Vector3 feet, float yawDegrees)
        {
            Vector3 gap = feet - Feet;
            if (gap.sqrMagnitude > 0.2f * 0.2f || Mathf.Abs(Mathf.DeltaAngle(yawDegrees, _facing * Mathf.Rad2Deg)) > 25f) Jumps++;
            if (_carry) LetGoOfCarry(false);
            _heaved = false;
            _hvRoom = null;
            _blendFor = 0f;
            Feet = feet;
            _facing = yawDegrees * Mathf.Deg2Rad;
            _tracking = false;
            _marks.Clear();
            _speed = 0f;
            _faceTo = null;
            _turnRate = 0f;
            _moveDir = new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
            _headYaw = _chestYaw = _headPitch = 0f;
            _headYawV = _chestYawV = _headPitchV = 0f;
        }

        /// <summary>
        /// Moves the actor along with something it stands on without counting a jump and without
        /// resetting the gaze smoothing or the blend. A carried or heaved actor goes through Place
        /// instead, so its ragdoll state is released.
        /// </summary>
        public void Ride(Vector3 feet, float yawDegrees)
        {
            if (_carry || _heaved) { Place(feet, yawDegrees); return; }
            Feet = feet;
            _facing = yawDegrees * Mathf.Deg2Rad;
            _tracking = false;
            _marks.Clear();
            _speed = 0f;
            _faceTo = null;
            _turnRate = 0f;
            _moveDir = new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
        }

        /// <summary>
        /// Replaces any path with a copy of marks and clears the per-mark paces and key tracking.
        /// The current speed is kept, so the actor changes speed from whatever it was doing. Pace
        /// is floored at 0.2, and the optional end yaw is turned to only after the last mark is
        /// reached.
        /// </summary>
        public void Walk(IList<Vector3> marks, float pace = 1.3f, float? endYaw = null)
        {
            _tracking = false;
            _marks.Clear();
            _paces.Clear();
            for (int i = 0; i < marks.Count; i++) _marks.Add(marks[i]);
            _pace = Mathf.Max(0.2f, pace);
            _faceTo = endYaw.HasValue ? endYaw.Value * Mathf.Deg2Rad : (float?)null;
            _turnMax = 2.4f;
        }

        /// <summary>
        /// Works like Walk but gives each mark its own pace, each floored at 0.2 and consumed
        /// together with its mark. A non-negative startSpeed sets the speed at once and points
        /// movement and facing straight at the first mark, so the walk starts already moving
        /// instead of accelerating from rest.
        /// </summary>
        public void WalkTimed(IList<Vector3> marks, IList<float> paces, float? endYaw = null, float startSpeed = -1f)
        {
            Walk(marks, paces.Count > 0 ? paces[0] : 1.3f, endYaw);
            for (int i = 0; i < paces.Count; i++) _paces.Add(Mathf.Max(0.2f, paces[i]));
            if (startSpeed >= 0f)
            {
                _speed = startSpeed;
                if (marks.Count > 0)
                {
                    Vector3 d = marks[0] - Feet; d.y = 0f;
                    if (d.sqrMagnitude > 0.0001f)
                    {
                        _moveDir = d.normalized;
                        _facing = Mathf.Atan2(d.x, d.z);
                    }
                }
            }
        }

        /// <summary>
        /// Clock that Track samples for key time; the caller supplies it, so keys can follow any
        /// timeline.
        /// </summary>
        private Func<float> _clock;
        /// <summary>
        /// Time-stamped ground positions; KeyAt's search expects them in rising time order.
        /// </summary>
        private readonly List<(float t, Vector3 at)> _keys = new List<(float, Vector3)>(10);
        private bool _keysEaseIn, _keysEaseOut;
        /// <summary>
        /// Half-width in seconds of the ease windows at the start and end of a key path.
        /// </summary>
        private const float KeyEase = 0.3f;
        private float? _keysEndYaw;
        private Vector3 _trackWas;
        private bool _tracking;
        /// <summary>
        /// Set by Settle. The next Track and Act snap facing, speed and gaze to their targets
        /// instead of smoothing them, and Act then clears it.
        /// </summary>
        private bool _settle;

        /// <summary>
        /// Starts a key path: copies the keys, stores the ease flags and end yaw, and clears marks
        /// and the pending turn. Tracking starts only with two or more keys; with one or none,
        /// LateUpdate keeps using Move.
        /// </summary>
        public void Follow(Func<float> clock, IList<(float t, Vector3 at)> keys, float? endYaw, bool easeIn, bool easeOut)
        {
            _clock = clock;
            _keys.Clear();
            for (int i = 0; i < keys.Count; i++) _keys.Add(keys[i]);
            _keysEaseIn = easeIn;
            _keysEaseOut = easeOut;
            _keysEndYaw = endYaw;
            _marks.Clear();
            _paces.Clear();
            _faceTo = null;
            _tracking = _keys.Count > 1;
            _trackWas = Feet;
        }

        /// <summary>
        /// Interpolates linearly between neighbouring keys, holding the first key before its time
        /// and the last key after its time. Example: keys (0 s, A) and (2 s, B) give the midpoint
        /// of A and B at 1 s. The Max guard keeps two keys with the same time from dividing by
        /// zero.
        /// </summary>
        private Vector3 KeyAt(float t)
        {
            if (t <= _keys[0].t) return _keys[0].at;
            int last = _keys.Count - 1;
            if (t >= _keys[last].t) return _keys[last].at;
            for (int i = 0; i + 1 <= last; i++)
            {
                if (t <= _keys[i + 1].t)
                {
                    float u = (t - _keys[i].t) / Mathf.Max(0.0001f, _keys[i + 1].t - _keys[i].t);
                    return Vector3.Lerp(_keys[i].at, _keys[i + 1].at, u);
                }
            }
            return _keys[last].at;
        }

        /// <summary>
        /// Remaps clock time so the path starts and stops smoothly. With an ease of 0.3 and a start
        /// of 0, easing in maps -0.3 to 0, 0 to 0.075 and 0.3 to 0.3, a quadratic ramp whose slope
        /// grows from 0 to 1. Easing out mirrors it: with an end of 2, the times 1.7, 2.0 and 2.3
        /// map to 1.7, 1.925 and 2. Outside the windows, time passes unchanged.
        /// </summary>
        private float Warp(float t)
        {
            float start = _keys[0].t, end = _keys[_keys.Count - 1].t;
            float ease = KeyEase;
            if (_keysEaseIn && t < start + ease)
            {
                if (t <= start - ease) return start;
                float d = t - start + ease;
                return start + d * d / (4f * ease);
            }
            if (_keysEaseOut && t > end - ease)
            {
                if (t >= end + ease) return end;
                float d = t - end + ease;
                return end - ease + d - d * d / (4f * ease);
            }
            return t;
        }

        /// <summary>
        /// Places Feet on the key path at the warped clock time, keeping the current height for the
        /// ground follow in LateUpdate, and reports the horizontal speed of that move. Once the
        /// speed passes 0.12, facing eases toward the movement by up to 9 times dt of the remaining
        /// angle per frame. When the clock passes the last key plus any ease-out, tracking stops
        /// and the end yaw becomes the turn target. Returns false when not tracking, so LateUpdate
        /// falls back to Move.
        /// </summary>
        private bool Track(float dt, out float speed)
        {
            speed = 0f;
            if (!_tracking || _clock == null) return false;
            float now = _clock();
            float end = _keys[_keys.Count - 1].t + (_keysEaseOut ? KeyEase : 0f);
            Vector3 want = KeyAt(Warp(now));
            Vector3 step = want - Feet; step.y = 0f;
            float y = Feet.y;
            Feet = new Vector3(want.x, y, want.z);
            float m = step.magnitude;
            // Speed is step distance over dt, so a jump of the clock between frames shows up as a
            // speed spike; LateUpdate caps the value at 4 before using it.
            speed = dt > 0.00001f ? m / dt : 0f;
            if (_settle && dt > 0.00001f)
            {
                // Settle mode measures the path itself between now and now minus dt rather than
                // the distance from the old Feet, so the first settled frame after a jump does not
                // read as a huge speed.
                Vector3 d = want - KeyAt(Warp(now - dt)); d.y = 0f;
                speed = d.magnitude / dt;
                if (speed > 0.12f) { _moveDir = d.normalized; _facing = Mathf.Atan2(d.x, d.z); }
                _speed = Mathf.Min(speed, 4f);
            }
            else if (m > 0.0001f && speed > 0.12f)
            {
                _moveDir = step / m;
                float face = Mathf.Atan2(step.x, step.z);
                float diff = Mathf.DeltaAngle(_facing * Mathf.Rad2Deg, face * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                _facing += diff * Mathf.Min(1f, dt * 9f);
            }
            if (now >= end)
            {
                _tracking = false;
                if (_keysEndYaw.HasValue)
                {
                    _faceTo = _keysEndYaw.Value * Mathf.Deg2Rad;
                    if (_settle) { _facing = _faceTo.Value; _turnRate = 0f; }
                }
            }
            return true;
        }

        /// <summary>
        /// Snaps facing to a pending end yaw when not tracking, and flags the next frame to skip
        /// smoothing.
        /// </summary>
        public void Settle()
        {
            if (!_tracking && _faceTo.HasValue) { _facing = _faceTo.Value; _turnRate = 0f; }
            _settle = true;
        }

        /// <summary>
        /// Setting the phase also sets _phaseWas, so the change does not count as a footstep
        /// crossing.
        /// </summary>
        public float Phase
        {
            get => _walkPhase;
            set { _walkPhase = value; _phaseWas = value; }
        }

        public void TurnTo(float yawDegrees)
        {
            _faceTo = yawDegrees * Mathf.Deg2Rad;
            _turnMax = 2.4f;
        }

        /// <summary>
        /// Sets the turn cap so the turn takes about the given time: the angle divided by max(0.15,
        /// seconds), times 1.35 to allow for the ramp-up, clamped to 0.6 to 9 rad/s. Example: 90
        /// degrees in 1 s gives 1.571 * 1.35 = 2.12 rad/s.
        /// </summary>
        public void TurnTo(float yawDegrees, float seconds)
        {
            _faceTo = yawDegrees * Mathf.Deg2Rad;
            float turn = Mathf.Abs(Mathf.DeltaAngle(Yaw, yawDegrees)) * Mathf.Deg2Rad;
            _turnMax = Mathf.Clamp(turn / Mathf.Max(0.15f, seconds) * 1.35f, 0.6f, 9f);
        }

        /// <summary>
        /// Ignores points within 0.01 of the feet horizontally, where the direction is undefined;
        /// the turn cap is left as it was.
        /// </summary>
        public void TurnTo(Vector3 point)
        {
            Vector3 d = point - Feet; d.y = 0f;
            if (d.sqrMagnitude > 0.0001f) _faceTo = Mathf.Atan2(d.x, d.z);
        }

        /// <summary>
        /// The look target is one of a point, a transform, an actor or a function; each LookAt
        /// overload sets one of them and clears the rest.
        /// </summary>
        private Vector3? _lookPoint;
        private Transform _lookT;
        /// <summary>
        /// Blend from idle drift to the look target. It moves at 2.5 per second, so about 0.4 s
        /// from none to full, or jumps straight to its target while settling.
        /// </summary>
        private float _lookW;
        private float _headYaw, _headPitch, _chestYaw;
        private float _headYawV, _headPitchV, _chestYawV;
        /// <summary>
        /// _breath is the breathing phase in radians, and _seed is per-actor noise fixed in Create.
        /// </summary>
        private float _breath, _seed;
        /// <summary>
        /// Next time the idle drift picks new random yaw and pitch offsets.
        /// </summary>
        private float _driftAt;
        private float _driftYaw, _driftPitch;

        /// <summary>
        /// delay postpones the look, and feetPast sets the angle beyond which the actor turns its
        /// feet toward the target.
        /// </summary>
        public void LookAt(Vector3 point, float delay = 0f, float feetPast = 75f)
        { _lookPoint = point; _lookT = null; _lookActor = null; _lookF = null; Look(delay, feetPast); }
        public void LookAt(SwingActor who, float delay = 0f, float feetPast = 75f)
        { _lookActor = who; _lookPoint = null; _lookT = null; _lookF = null; Look(delay, feetPast); }
        public void LookAt(Transform t, float delay = 0f, float feetPast = 75f)
        { _lookT = t; _lookPoint = null; _lookActor = null; _lookF = null; Look(delay, feetPast); }
        public void LookAt(Func<Vector3> f, float delay = 0f, float feetPast = 75f)
        { _lookF = f; _lookT = null; _lookPoint = null; _lookActor = null; Look(delay, feetPast); }
        /// <summary>
        /// Also cancels any pending LookAway drop.
        /// </summary>
        private void Look(float delay, float feetPast) { _lookFrom = Time.time + Mathf.Max(0f, delay); _lookTurnsFeet = feetPast; _lookDropAt = -1f; }
        private float _lookDropAt = -1f;

        /// <summary>
        /// With a delay, the target is kept and LateUpdate clears it later. Without one it is
        /// dropped now, and the gaze fades back to drift through _lookW.
        /// </summary>
        public void LookAway(float delay = 0f)
        {
            if (delay > 0f) { _lookDropAt = Time.time + delay; return; }
            _lookPoint = null; _lookT = null; _lookActor = null; _lookF = null; _lookDropAt = -1f;
        }

        public void LookSpeed(float head, float chest) { _headLag = Mathf.Max(0.04f, head); _chestLag = Mathf.Max(0.08f, chest); }

        /// <summary>
        /// Restarts the 0.6 s nod that Act plays.
        /// </summary>
        public void Nod() { _nodT = 0f; }

        /// <summary>
        /// Toggles every cached renderer. A downed actor stays enabled so its ragdoll keeps
        /// simulating while hidden; a hidden standing actor is disabled and drops out of All.
        /// Hiding also puts away a shown gun prop. Jumps counts only real changes, because _hidden
        /// equals on exactly when visibility flips.
        /// </summary>
        public void Show(bool on)
        {
            if (_hidden == on) Jumps++;
            if (_renderers == null) _renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < _renderers.Length; i++) if (_renderers[i]) _renderers[i].enabled = on;
            enabled = on || Down;
            _hidden = !on;
            if (_gun != null && !on) GunShown(false);
        }

        /// <summary>
        /// Playback state of a recorded take. _takeOff shifts the recorded positions, _takeTo is
        /// the stop time, _takeVy is the previous frame's vertical speed for landing detection, and
        /// _takeHeld is set at the end so the last pose holds.
        /// </summary>
        private SwingTake _take;
        private Vector3 _takeOff;
        private float _takeT;
        private float _takeTo;
        private float _takeVy;
        private bool _takeHeld;
        private System.Action _takeEnd;
        private readonly List<Transform> _takeBones = new List<Transform>(20);

        /// <summary>
        /// Turns false once the take holds its last frame. The held take still blocks walking,
        /// because TakeStep keeps returning true while _take is set.
        /// </summary>
        public bool PlayingTake => _take != null && !_takeHeld;
        public float TakeTime => _takeT;

        /// <summary>
        /// Starts a take; it is ignored when there is no take, no rig or no frames. The stop time
        /// is clamped to the take's length, or set to the whole length when to is not positive.
        /// Bones are looked up by name under the rig, and missing ones are stored as null and
        /// skipped later. Walking, tracking and turning are cancelled, a jump is counted and the
        /// actor is made visible.
        /// </summary>
        public void PlayTake(SwingTake take, Vector3 offset, float from = 0f, float to = -1f, System.Action end = null)
        {
            if (take == null || _rig == null || take.frames.Count == 0) return;
            _take = take;
            _takeOff = offset;
            _takeT = from;
            _takeTo = to > 0f ? Mathf.Min(to, take.Length) : take.Length;
            _takeEnd = end;
            _takeHeld = false;
            _takeVy = 0f;
            _takeBones.Clear();
            foreach (string n in take.bones) _takeBones.Add(_rig.transform.Find(n));
            _tracking = false;
            _marks.Clear();
            _faceTo = null;
            { Jumps++; Show(true); }
        }

        /// <summary>
        /// Advances take time up to the stop, then interpolates the root transform, each bone and
        /// the feet between the two frames around that time. Speed, facing and walk phase are
        /// derived from the result.
        /// </summary>
        private bool TakeStep(float dt)
        {
            if (_take == null) return false;
            if (_takeHeld) return true;
            _takeT = Mathf.Min(_takeT + dt, _takeTo);
            SwingTake.Frame a, b;
            float k;
            _take.At(_takeT, out a, out b, out k);
            _rig.transform.SetPositionAndRotation(Vector3.Lerp(a.rp, b.rp, k) + _takeOff, Quaternion.Slerp(a.rr, b.rr, k));
            if (a.q != null && b.q != null)
            {
                for (int bi = 0; bi < _takeBones.Count; bi++)
                {
                    Transform tb = _takeBones[bi];
                    // Each bone takes seven floats per frame: local position x, y, z, then
                    // rotation x, y, z, w. A bone whose block runs past either frame's array is
                    // left alone.
                    int at = bi * 7;
                    if (tb == null || at + 6 >= a.q.Length || at + 6 >= b.q.Length) continue;
                    tb.localPosition = Vector3.Lerp(new Vector3(a.q[at], a.q[at + 1], a.q[at + 2]), new Vector3(b.q[at], b.q[at + 1], b.q[at + 2]), k);
                    tb.localRotation = Quaternion.Slerp(new Quaternion(a.q[at + 3], a.q[at + 4], a.q[at + 5], a.q[at + 6]), new Quaternion(b.q[at + 3], b.q[at + 4], b.q[at + 5], b.q[at + 6]), k);
                }
            }
            Vector3 was = Feet;
            Feet = Vector3.Lerp(a.p, b.p, k) + _takeOff;
            Vector3 vel = dt > 0.00001f ? (Feet - was) / dt : Vector3.zero;
            float vy = Mathf.Lerp(a.v.y, b.v.y, k);
            // A hard stop is read from the recorded vertical speed. Falling faster than 12 on the
            // previous frame and slower than 2 now plays a fall sound, and a previous speed beyond
            // 20 adds a bone snap. Example: -15 followed by -1 gives only the fall sound.
            if (_takeVy < -12f && vy > -2f)
            {
                SwingSfx.Scene("body_fall", Feet + Vector3.up * 0.3f, 1f, 9f, 22000f);
                if (_takeVy < -20f) SwingSfx.Scene("bone_snap", Feet + Vector3.up * 0.4f, 0.9f, 7f, 22000f);
                Debug.Log("[SWING] actor · " + name + " landed at " + (-_takeVy).ToString("0") + " m/s");
            }
            _takeVy = vy;
            // sp is the horizontal speed in rig units; dividing it back gives _speed in actor
            // units.
            float sp = new Vector2(vel.x, vel.z).magnitude * U;
            _speed = sp / U;
            _facing = _rig.transform.eulerAngles.y * Mathf.Deg2Rad;
            // Footsteps advance only on frames the take marks as grounded (taken from the nearer
            // of the two frames) and above 6 rig units per second. Otherwise _phaseWas follows the
            // phase, so no stale crossing fires later.
            if ((k < 0.5f ? a.g : b.g) && sp > 6f)
            {
                float d = Mathf.Min(5.8f, _rig.strideBase + sp * _rig.strideCoefficient);
                _walkPhase += Mathf.Clamp(sp * 0.5f / (2f * Mathf.Max(0.4f, d)), 1f, 28f) * dt;
                Steps(sp);
            }
            else _phaseWas = _walkPhase;
            // The end callback is taken and cleared before it runs, so a callback that starts a
            // new take keeps that take's own callback.
            if (_takeT >= _takeTo)
            {
                _takeHeld = true;
                System.Action e = _takeEnd;
                _takeEnd = null;
                if (e != null) e();
            }
            return true;
        }

        /// <summary>
        /// Per-frame driver. Only one physical mode runs, checked in the order carried, down,
        /// heaved, take, and each returns before the walking code; the gun prop is hidden in all of
        /// those modes and while the actor is hidden. On the walking path, movement comes from
        /// Track or Move, and the gait goes to SwingRivalAnim. Act then layers gaze and arms over
        /// the animated pose, Steps plays footsteps, and BlendOut runs last to fade from a recovery
        /// snapshot.
        /// </summary>
        private void LateUpdate()
        {
            if (_rig == null || !_rig.RigBuilt) return;
            // dt is capped at 0.1 s so one long frame cannot move or step the actor too far; a
            // frame with no elapsed time does nothing.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0f) return;
            if (_gun != null && (_carry || Down || _heaved || _take != null || _hidden)) GunShown(false);
            if (_carry) { CarryStep(dt); return; }
            if (Down) { Limp(dt); return; }
            if (_heaved) { HeavedStep(dt); return; }
            if (TakeStep(dt)) return;
            // A delayed LookAway takes effect here.
            if (_lookDropAt >= 0f && Time.time >= _lookDropAt)
            { _lookPoint = null; _lookT = null; _lookActor = null; _lookF = null; _lookDropAt = -1f; }
            float speed, step;
            if (Track(dt, out speed))
            {
                _speed = Mathf.Lerp(_speed, Mathf.Min(speed, 4f), Mathf.Min(1f, dt * 12f));
                step = 0f;
                // Ground is sampled from just above the feet. Feet.y follows it only when it lies
                // between 1.2 below and 0.56 above, at up to 3 units per second, so walls and deep
                // drops are ignored and steps are eased rather than snapped.
                float ground = SwingCityBoxes.GroundHeightAt(Feet.x * U, Feet.z * U, (Feet.y + 0.55f) * U) / U;
                if (!keepHeight && ground > Feet.y - 1.2f && ground < Feet.y + 0.56f)
                    Feet = new Vector3(Feet.x, Mathf.MoveTowards(Feet.y, ground, dt * 3f), Feet.z);
            }
            else
            {
                step = Move(dt);
            }
            // sp takes the larger of the walking speed in rig units and Move's extra, so turning
            // on the spot or backing away still steps.
            float sp = Mathf.Max(_speed * U, step);
            // Faster gaits take relatively longer strides: span shrinks from 0.61 at 15 to 0.43 at
            // 35 rig units per second. Example: at sp 10, with strideBase + 10 * strideCoefficient
            // = 1.5, the rate is 10 * 0.61 / 3 = 2.03 phase units per second, above a slowestSteps
            // of 1.
            float stretch = Mathf.Clamp01((sp - 15f) / 20f);
            float span = 0.61f - stretch * 0.18f;
            float reach = Mathf.Min(5.8f, _rig.strideBase + sp * _rig.strideCoefficient);
            float rate = Mathf.Clamp(sp * span / (2f * Mathf.Max(0.4f, reach)), slowestSteps, 28f);
            if (sp > 0.5f) _walkPhase += rate * dt;
            Vector3 f = new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
            // The velocity given to the animation is the walking speed along _moveDir, or, while
            // nearly still, Move's extra along the facing.
            Vector3 vel = _speed > 0.02f ? _moveDir * (_speed * U) : f * step;
            SwingRivalAnim.State state = default;
            state.PositionSource = Feet * U;
            state.VelocitySource = vel;
            state.PlayerPositionSource = (Feet + f * 500f) * U;
            state.Facing = _facing;
            state.WalkPhase = _walkPhase;
            state.Grounded = true;
            state.Mode = "stand";
            SwingRivalAnim.Apply(_rig, in state, _mem, dt);
            Act(dt);
            Steps(sp);
            if (_blendFor > 0f) BlendOut(dt);
        }

        /// <summary>
        /// Walks toward the first mark or coasts to a stop, then handles in-place turning and
        /// ground height. Returns an extra step rate for the gait when the actor moves without
        /// walking speed, as when backing from a gun or turning on the spot.
        /// </summary>
        private float Move(float dt)
        {
            float extra = 0f;
            if (_marks.Count > 0)
            {
                Vector3 d = _marks[0] - Feet; d.y = 0f;
                float m = d.magnitude;
                bool last = _marks.Count == 1;
                // An intermediate mark counts as reached within 0.45, so corners are cut smoothly.
                // The last mark needs 0.05 and is then snapped onto exactly, while a dropped
                // intermediate mark leaves Feet unchanged.
                if (m < (last ? 0.05f : 0.45f))
                {
                    _marks.RemoveAt(0);
                    if (_paces.Count > 0) _paces.RemoveAt(0);
                    if (_marks.Count == 0) Feet = new Vector3(d.x, 0f, d.z) * (last ? 1f : 0f) + Feet;
                }
                else
                {
                    float want = _paces.Count > 0 ? _paces[0] : _pace;
                    // Near the last mark the speed is capped so the actor slows into it: sqrt(3m)
                    // * 0.9 + 0.08 gives 1.64 at 1 unit and 0.57 at 0.1.
                    if (last) want = Mathf.Min(want, Mathf.Sqrt(3f * m) * 0.9f + 0.08f);
                    float face = Mathf.Atan2(d.x, d.z);
                    float diff = Mathf.DeltaAngle(_facing * Mathf.Rad2Deg, face * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                    // Sharp turns slow the walk: as the mark moves from 0.6 to 2.0 radians off the
                    // facing, speed falls from full to a quarter. Example: 1.3 rad gives a factor
                    // of 0.625.
                    want *= Mathf.Lerp(1f, 0.25f, Mathf.Clamp01((Mathf.Abs(diff) - 0.6f) / 1.4f));
                    // Accelerates at 1.7 and brakes at 2.8 units per second squared.
                    _speed = Mathf.MoveTowards(_speed, want, (want > _speed ? 1.7f : 2.8f) * dt);
                    _facing += diff * Mathf.Min(1f, dt * 5.5f);
                    Vector3 cur = new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
                    // Movement points part way between the facing and the true direction, so the
                    // path curves while the body turns. The step is capped at the remaining
                    // distance, so the mark is not overshot.
                    _moveDir = Vector3.Slerp(cur, d / m, 0.6f).normalized;
                    Feet += _moveDir * Mathf.Min(_speed * dt, m);
                }
            }
            else
            {
                // With no marks, leftover speed decays at 2.8 along the last move direction.
                _speed = Mathf.MoveTowards(_speed, 0f, 2.8f * dt);
                Feet += _moveDir * _speed * dt;
                // A step back from a gun expires 1.6 s after it started or during a cutscene.
                // Until then it moves the actor away at 0.6 units per second until the distance
                // set in GunSeen is used up, and it keeps the gait stepping.
                if (_gunBack > 0f)
                {
                    if (Time.time - _gunBackAt > 1.6f
                        || SwingCutscene.Playing) _gunBack = 0f;
                }
                if (_gunBack > 0f)
                {
                    float k = Mathf.Min(_gunBack, 0.6f * dt);
                    Feet += _gunAway * k;
                    _gunBack -= k;
                    extra = 3f;
                }
            }
            float turn = 0f;
            float diffYaw = 0f;
            // Turning toward _faceTo happens only with no marks. Within 0.02 rad the facing snaps.
            // Otherwise the wanted rate is 4 times the remaining angle plus 0.4, capped at
            // _turnMax, so the turn slows as it closes. Example: with 1 rad left and a cap of 2.4
            // it wants 2.4; with 0.3 rad it wants 1.6.
            bool arriving = _faceTo.HasValue && _marks.Count == 0;
            if (arriving)
            {
                diffYaw = Mathf.DeltaAngle(_facing * Mathf.Rad2Deg, _faceTo.Value * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                if (Mathf.Abs(diffYaw) < 0.02f) { _facing = _faceTo.Value; _turnRate = 0f; arriving = false; }
                else turn = Mathf.Sign(diffYaw) * Mathf.Min(_turnMax, Mathf.Abs(diffYaw) * 4.0f + 0.4f);
            }
            // The rate changes by at most max(9, 5 * _turnMax) per second. A step that would
            // overshoot snaps onto the target, and a rate still pointing the other way after the
            // target changed side is zeroed rather than carried through.
            _turnRate = Mathf.MoveTowards(_turnRate, turn, Mathf.Max(9f, _turnMax * 5f) * dt);
            if (Mathf.Abs(_turnRate) > 0.001f && _marks.Count == 0)
            {
                float yawStep = _turnRate * dt;
                if (arriving && Mathf.Sign(yawStep) == Mathf.Sign(diffYaw) && Mathf.Abs(yawStep) >= Mathf.Abs(diffYaw)) { _facing = _faceTo.Value; _turnRate = 0f; }
                else if (arriving && Mathf.Sign(yawStep) != Mathf.Sign(diffYaw)) _turnRate = 0f;
                else _facing += yawStep;
                // Turning on the spot drives the gait through extra, 3.2 times the turn rate
                // capped at 7, so the feet shuffle.
                if (_speed < 0.2f) extra = Mathf.Min(7f, Mathf.Abs(_turnRate) * 3.2f);
            }
            float groundH = SwingCityBoxes.GroundHeightAt(Feet.x * U, Feet.z * U, (Feet.y + 0.55f) * U) / U;
            if (!keepHeight && groundH > Feet.y - 1.2f && groundH < Feet.y + 0.56f)
                Feet = new Vector3(Feet.x, Mathf.MoveTowards(Feet.y, groundH, dt * 3f), Feet.z);
            return extra;
        }

        private SwingActor _lookActor;
        private Func<Vector3> _lookF;

        /// <summary>
        /// A gun look overrides everything. Other targets count only once the time in _lookFrom has
        /// passed, checked in the order actor, function, transform, point.
        /// </summary>
        private Vector3? LookPoint()
        {
            if (GunLook(out Vector3 g)) return g;
            if (_lookFrom < 0f || Time.time < _lookFrom) return null;
            if (_lookActor != null) return _lookActor.Head;
            if (_lookF != null) return _lookF();
            if (_lookT != null) return _lookT.position;
            return _lookPoint;
        }

        /// <summary>
        /// Layers breathing, gaze and nod onto the spine and head after the animation has posed
        /// them, then poses the arms.
        /// </summary>
        private void Act(float dt)
        {
            // Breathing speed varies slightly per actor through the seed.
            _breath += dt * (1.45f + 0.12f * Mathf.Sin(_seed));
            float breath = Mathf.Sin(_breath);
            Vector3? point = LookPoint();
            _lookW = _settle ? (point.HasValue ? 1f : 0f) : Mathf.MoveTowards(_lookW, point.HasValue ? 1f : 0f, dt * 2.5f);
            // Idle drift picks a random head yaw within 14 degrees and a pitch from -3 to 6
            // degrees, renewed every 2.5 to 6 seconds. With a target at zero gaze weight, 30
            // percent of the drift yaw still shows.
            if (Time.time >= _driftAt)
            {
                _driftAt = Time.time + UnityEngine.Random.Range(2.5f, 6f);
                _driftYaw = UnityEngine.Random.Range(-14f, 14f);
                _driftPitch = UnityEngine.Random.Range(-3f, 6f);
            }
            float wantYaw = _driftYaw, wantPitch = _driftPitch;
            if (point.HasValue)
            {
                Vector3 eye = Feet + Vector3.up * 1.62f;
                Vector3 to = point.Value - eye;
                float off = Mathf.DeltaAngle(Yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
                Vector2 hv = new Vector2(to.x, to.z);
                float flat = hv.magnitude;
                // Pitch is negative upward. The flat distance is floored at 0.15, so a target
                // straight overhead still gives a finite angle.
                float look = -Mathf.Atan2(to.y, Mathf.Max(0.15f, flat)) * Mathf.Rad2Deg;
                // When the target is more than _lookTurnsFeet off while the actor stands still
                // with no marks and no gun look, the feet turn toward it but stop 0.35 rad short
                // on the near side, leaving the head to cover the rest.
                if (Mathf.Abs(off) > _lookTurnsFeet && _marks.Count == 0 && _speed < 0.15f && !GunLook(out _))
                    _faceTo = Mathf.Atan2(to.x, to.z) - Mathf.Sign(off) * 0.35f;
                // Yaw is clamped to 110 degrees and pitch to -35..40 before blending with drift by
                // the gaze weight.
                wantYaw = Mathf.Lerp(_driftYaw * 0.3f, Mathf.Clamp(off, -110f, 110f), _lookW);
                wantPitch = Mathf.Lerp(_driftPitch, Mathf.Clamp(look, -35f, 40f), _lookW);
            }
            // The chest takes 38 percent of the yaw, up to 32 degrees, and the head takes the
            // rest, up to 78. Example: 60 splits into 22.8 and 37.2, and 110 into 32 and 78.
            float wantChest = Mathf.Clamp(wantYaw * 0.38f, -32f, 32f);
            float wantHead = Mathf.Clamp(wantYaw - wantChest, -78f, 78f);
            // Settling copies the targets and zeroes the damping velocities, then clears the flag
            // so only one frame is snapped.
            if (_settle) { _headYaw = wantHead; _headPitch = wantPitch; _chestYaw = wantChest; _headYawV = _headPitchV = _chestYawV = 0f; _settle = false; }
            _headYaw = Mathf.SmoothDamp(_headYaw, wantHead, ref _headYawV, _headLag, 500f, dt);
            _headPitch = Mathf.SmoothDamp(_headPitch, wantPitch, ref _headPitchV, _headLag * 1.3f, 300f, dt);
            _chestYaw = Mathf.SmoothDamp(_chestYaw, wantChest, ref _chestYawV, _chestLag, 250f, dt);
            float nod = 0f;
            if (_nodT >= 0f)
            {
                _nodT += dt;
                // The nod is a half sine of 14 degrees over 0.6 s.
                nod = Mathf.Sin(Mathf.Clamp01(_nodT / 0.6f) * Mathf.PI) * 14f;
                if (_nodT > 0.6f) _nodT = -1f;
            }
            // These set local rotations outright, so they replace what SwingRivalAnim gave these
            // three bones. The chest yaw is split 55 to 45 between the thoracic and upper-body
            // bones.
            if (_rig.BoneThoracic) _rig.BoneThoracic.localRotation = Quaternion.Euler(breath * 0.9f, _chestYaw * 0.55f, 0f);
            if (_rig.BoneUpperBody) _rig.BoneUpperBody.localRotation = Quaternion.Euler(breath * 0.5f, _chestYaw * 0.45f, 0f);
            if (_rig.BoneHead) _rig.BoneHead.localRotation = Quaternion.Euler(_headPitch + nod - breath * 0.7f, _headYaw, 0f);
            Arms(dt);
        }

        /// <summary>
        /// GunFear, GunLook, GunSeen and the hands-up weight in Arms react to guns only for
        /// civilians.
        /// </summary>
        [NonSerialized] public bool civilian;
        /// <summary>
        /// _gunBack is the distance still to back away, and _gunAway is its direction.
        /// </summary>
        private float _gunBack;
        private float _gunHandsW;
        /// <summary>
        /// _gunFrom is where a gun was last seen, used as the forced look point.
        /// </summary>
        private Vector3 _gunFrom;
        private Vector3 _gunAway;
        /// <summary>
        /// Each pair is a current weight and its target, moved by the matching rate in Arms; _jolt
        /// decays on its own at 2 per second.
        /// </summary>
        private float _hands;
        private float _handsTo;
        private float _aim;
        private float _aimTo;
        private Func<Vector3> _aimAt;
        private Transform _held;
        private Vector3 _heldGrip;
        private float _reach;
        private float _reachTo;
        private Func<Vector3> _reachAt;
        private float _seize;
        private float _seizeTo;
        private float _jolt;

        /// <summary>
        /// 0 for non-civilians or when no gun is around. 2 while the calm-down window from being
        /// aimed at is running, and 1 while only the seen window is running.
        /// </summary>
        public int GunFear
        {
            get
            {
                if (!civilian) return 0;
                if (Time.time < _gunOnUntil) return 2;
                if (Time.time < _gunSeenUntil) return 1;
                return 0;
            }
        }

        public float GunHandsUp => _gunHandsW;

        /// <summary>
        /// The out value is always filled, but it means something only when the method returns
        /// true.
        /// </summary>
        public bool GunLook(out Vector3 at)
        {
            at = _gunFrom;
            return civilian && Time.time < _gunSeenUntil && !Down && !_carry && !_heaved && !SwingCutscene.Playing;
        }

        /// <summary>
        /// Only visible, enabled, standing civilians with a built rig and no gun or take react.
        /// </summary>
        public bool GunReacts
        {
            get
            {
                return civilian && _gun == null && !_hidden && !Down && !_carry && !_heaved && _take == null && isActiveAndEnabled && _rig != null && _rig.RigBuilt;
            }
        }

        /// <summary>
        /// Records a gun sighting. The seen window is pushed to at least 3 s ahead when on is set
        /// and 1.6 s otherwise, and on also starts the calm-down window. Only the first sighting in
        /// a window, made while standing still, can start a step back.
        /// </summary>
        public void GunSeen(Vector3 him, bool on)
        {
            if (!GunReacts) return;
            float now = Time.time;
            bool first = now >= _gunSeenUntil;
            _gunFrom = him;
            _gunSeenUntil = Mathf.Max(_gunSeenUntil, now + (on ? 3.0f : 1.6f));
            if (on) _gunOnUntil = now + SwingBystanders.AimCalmAfter;
            if (!first || keepHeight || _marks.Count > 0 || _tracking || _speed > 0.15f) return;
            Vector3 away = Feet - him; away.y = 0f;
            if (away.sqrMagnitude < 0.0001f) return;
            away.Normalize();
            // Step length runs from 0.45 to 0.80 and is fixed per actor by the fraction of its
            // seed.
            float d = 0.45f + 0.35f * Mathf.Repeat(_seed, 1f);
            // The mask ~4 leaves out layer 2. If anything else lies in the way within the step
            // plus 0.4, the actor does not step.
            if (Physics.Raycast(Feet + Vector3.up * 0.5f, away, d + 0.4f, ~4, QueryTriggerInteraction.Ignore)) return;
            _gunAway = away;
            _gunBack = d;
            _gunBackAt = now;
        }

        /// <summary>
        /// Each rate is the reciprocal of the time, with the time floored at 0.02 s. HandsAreUp
        /// reports the target, not the current weight.
        /// </summary>
        public void HandsUp(bool up, float seconds = 0.45f)
        {
            _handsTo = up ? 1f : 0f;
            _handsRate = 1f / Mathf.Max(0.02f, seconds);
        }

        public bool HandsAreUp => _handsTo > 0.5f;

        /// <summary>
        /// A null target lowers the arm but keeps the last target function, so it can still be
        /// evaluated while the weight falls.
        /// </summary>
        public void AimAt(Func<Vector3> at, float seconds = 0.3f)
        {
            if (at != null) _aimAt = at;
            _aimTo = at != null ? 1f : 0f;
            _aimRate = 1f / Mathf.Max(0.02f, seconds);
        }

        /// <summary>
        /// The held object is hidden until aiming brings it out in HeldPistol, and Arms hides it
        /// again once aim drops to 0.02.
        /// </summary>
        public void Hold(Transform thing, Vector3 grip = default)
        {
            _held = thing;
            _heldGrip = grip;
            if (thing != null) thing.gameObject.SetActive(false);
        }

        public void Reach(Func<Vector3> at, float seconds = 0.4f)
        {
            if (at != null) _reachAt = at;
            _reachTo = at != null ? 1f : 0f;
            _reachRate = 1f / Mathf.Max(0.02f, seconds);
        }

        public void Seize(float k, float seconds = 0.25f)
        {
            _seizeTo = Mathf.Clamp01(k);
            _seizeRate = 1f / Mathf.Max(0.02f, seconds);
        }

        /// <summary>
        /// Keeps the stronger of the current and new jolt, so overlapping jolts do not stack.
        /// </summary>
        public void Jolt(float k) { _jolt = Mathf.Max(_jolt, Mathf.Clamp01(k)); }

        /// <summary>
        /// Moves all arm weights toward their targets. With a gun prop, the whole arm pose is left
        /// to GunHands. Otherwise a civilian raises its hands while aimed at, unless it is aiming
        /// itself, rising at 3.5 and lowering at 1.4 per second. Reach and seize are posed first,
        /// then hands up or aiming is layered over them, with the held pistol taking priority.
        /// </summary>
        private void Arms(float dt)
        {
            _hands = Mathf.MoveTowards(_hands, _handsTo, dt * _handsRate);
            _aim = Mathf.MoveTowards(_aim, _aimTo, dt * _aimRate);
            if (_gun != null && _gun.root != null) { GunHands(dt); return; }
            float gunWant = civilian && Time.time < _gunOnUntil && _aimTo < 0.5f && !SwingCutscene.Playing ? 1f : 0f;
            _gunHandsW = Mathf.MoveTowards(_gunHandsW, gunWant, dt * (gunWant > _gunHandsW ? 3.5f : 1.4f));
            float w = Mathf.Max(_hands, _gunHandsW);
            _reach = Mathf.MoveTowards(_reach, _reachTo, dt * _reachRate);
            _seize = Mathf.MoveTowards(_seize, _seizeTo, dt * _seizeRate);
            _jolt = Mathf.MoveTowards(_jolt, 0f, dt * 2f);
            if (_held != null && _aim <= 0.02f && _held.gameObject.activeSelf) _held.gameObject.SetActive(false);
            if (_reach > 0.001f || _seize > 0.001f)
            {
                if (_rig.BoneShoulderL != null && _rig.BoneShoulderR != null) ReachAndSeize(dt);
            }
            if ((w <= 0.001f && _aim <= 0.001f) || _rig.BoneShoulderL == null || _rig.BoneShoulderR == null) return;
            Vector3 fwd = new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
            Vector3 side = new Vector3(fwd.z, 0f, -fwd.x);
            // Picks whichever shoulder currently lies on the actor's right (side is the facing
            // turned 90 degrees clockwise), so sh is the right-hand arm whatever the rig's L and R
            // names say.
            bool lR = Vector3.Dot(_rig.BoneShoulderR.position - _rig.BoneShoulderL.position, side) >= 0f;
            Transform sh = lR ? _rig.BoneShoulderR : _rig.BoneShoulderL, el = lR ? _rig.BoneElbowR : _rig.BoneElbowL, wr = lR ? _rig.BoneWristR : _rig.BoneWristL;
            Transform sh2 = lR ? _rig.BoneShoulderL : _rig.BoneShoulderR, el2 = lR ? _rig.BoneElbowL : _rig.BoneElbowR, wr2 = lR ? _rig.BoneWristL : _rig.BoneWristR;
            if (w > 0.001f)
            {
                // Smoothstep of the weight, so the arms ease in and out: 0.25 gives 0.156, and 0.5
                // gives 0.5.
                float raise = w * w * (3f - 2f * w);
                Arm(sh, el, wr, (side * 0.82f + Vector3.up * 0.42f + fwd * 0.22f).normalized, (Vector3.up + side * 0.1f + fwd * 0.12f).normalized, raise);
                Arm(sh2, el2, wr2, (-side * 0.82f + Vector3.up * 0.42f + fwd * 0.22f).normalized, (Vector3.up - side * 0.1f + fwd * 0.12f).normalized, raise);
            }
            if (_aim > 0.001f && _aimAt != null && sh != null)
            {
                float raise = _aim * _aim * (3f - 2f * _aim);
                if (_held != null && el != null && wr != null)
                {
                    HeldPistol(sh, el, wr, sh2, el2, wr2, fwd, raise);
                    return;
                }
                Vector3 aim = _aimAt() - sh.position;
                aim = aim.sqrMagnitude > 0.000001f ? aim.normalized : fwd;
                Arm(sh, el, wr, aim, aim, raise);
            }
        }

        /// <summary>
        /// Two-handed pistol pose. The right-hand arm reaches 90 percent of its length from the
        /// shoulder midpoint toward the target, slightly to the side, with the elbow pushed down
        /// and out. The left hand joins at the right wrist once aim passes 0.55 and is fully there
        /// at 1. The pistol then points from the wrist toward the target, blended with the forearm
        /// direction by w, and its grip point is set just ahead of the wrist.
        /// </summary>
        private void HeldPistol(Transform shR, Transform elR, Transform wrR, Transform shL, Transform elL, Transform wrL, Vector3 fwd, float w)
        {
            Vector3 target = _aimAt();
            Vector3 world = Vector3.up;
            float upper = (elR.position - shR.position).magnitude;
            float fore = (wrR.position - elR.position).magnitude;
            if (upper < 0.001f || fore < 0.001f) return;
            // Grip spacing as a fixed fraction of forearm length, used to place the support hand
            // and the pistol.
            const float grip = 0.22727273f;
            float fist = grip * fore;
            Vector3 mid = shL != null ? (shR.position + shL.position) * 0.5f : shR.position;
            Vector3 dir = target - mid;
            dir = dir.sqrMagnitude > 0.000001f ? dir.normalized : fwd;
            Vector3 side = Vector3.Cross(world, dir);
            side = side.sqrMagnitude > 0.000001f ? side.normalized : new Vector3(fwd.z, 0f, -fwd.x);
            float span = shL != null ? (shR.position - shL.position).magnitude * 0.5f : 0.2f;
            ArmTo(shR, elR, wrR, mid + dir * (0.9f * (upper + fore)) + side * (0.15f * span), -world * 0.8f + side * 0.55f, w);
            float rest = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, _aim));
            if (rest > 0.001f && shL != null && elL != null && wrL != null)
                ArmTo(shL, elL, wrL, wrR.position - side * (0.6f * fist) - world * (0.8f * fist) - dir * (0.1f * fist), -world * 0.8f - side * 0.55f, rest);
            Vector3 point = wrR.position;
            Vector3 were = point - elR.position;
            were = were.sqrMagnitude > 1e-08f ? were.normalized : dir;
            Vector3 wantDir = target - point;
            wantDir = wantDir.sqrMagnitude > 0.000001f ? wantDir.normalized : were;
            Vector3 aim = Vector3.Slerp(were, wantDir, w).normalized;
            // The pistol's up vector tilts toward the facing when it points down, which keeps the
            // look rotation stable. An up vector nearly parallel to the aim is replaced by a
            // perpendicular one.
            Vector3 top = Vector3.Slerp(world, fwd, Mathf.Clamp01(-aim.y * 1.25f));
            if (Mathf.Abs(Vector3.Dot(top.normalized, aim)) > 0.97f) top = Vector3.Cross(aim, side);
            _held.rotation = Quaternion.LookRotation(aim, top);
            // off is the grip point's world offset from the pistol origin after rotation;
            // subtracting it puts the grip, not the origin, at the wrist.
            Vector3 off = _held.TransformPoint(_heldGrip) - _held.position;
            _held.position = point + aim * (0.3f * fist) - off;
            if (!_held.gameObject.activeSelf && _aim > 0.02f) _held.gameObject.SetActive(true);
        }

        /// <summary>
        /// Two-bone arm solve toward a target, with the elbow bent toward pole. The reach is
        /// clamped so a triangle always exists, the pole is made perpendicular to the reach axis,
        /// and the elbow sits a along the axis and h along the pole. Example: with an upper arm of
        /// 0.3, a forearm of 0.25 and a target 0.4 away, a = (0.09 - 0.0625 + 0.16) / 0.8 = 0.234
        /// and h = sqrt(0.09 - 0.055) = 0.188.
        /// </summary>
        private static void ArmTo(Transform sh, Transform el, Transform wr, Vector3 target, Vector3 pole, float w)
        {
            Vector3 s = sh.position;
            float La = (el.position - s).magnitude;
            float Lb = (wr.position - el.position).magnitude;
            if (La < 0.001f || Lb < 0.001f) return;
            Vector3 to = target - s;
            float reach = Mathf.Clamp(to.magnitude, Mathf.Abs(La - Lb) + 0.02f, La + Lb - 0.01f);
            Vector3 axis = to.sqrMagnitude > 1e-06f ? to.normalized : Vector3.forward;
            pole -= axis * Vector3.Dot(pole, axis);
            pole = pole.sqrMagnitude > 1e-06f ? pole.normalized : Vector3.down;
            float a = (La * La - Lb * Lb + reach * reach) / (2f * reach);
            float h = Mathf.Sqrt(Mathf.Max(0f, La * La - a * a));
            Vector3 point = s + axis * a + pole * h;
            Vector3 wristAt = s + axis * reach;
            Arm(sh, el, wr, (point - s).normalized, (wristAt - point).normalized, w);
        }

        /// <summary>
        /// Poses the seize, a hunched trembling clutch with both arms low, and then the reach of
        /// the right-hand arm. It runs after Act, so the seize rotations multiply onto the gaze
        /// pose.
        /// </summary>
        private void ReachAndSeize(float dt)
        {
            Vector3 fwd = new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
            Vector3 side = new Vector3(fwd.z, 0f, -fwd.x);
            bool lR = Vector3.Dot(_rig.BoneShoulderR.position - _rig.BoneShoulderL.position, side) >= 0f;
            Transform sh = lR ? _rig.BoneShoulderR : _rig.BoneShoulderL;
            Transform el = lR ? _rig.BoneElbowR : _rig.BoneElbowL;
            Transform wr = lR ? _rig.BoneWristR : _rig.BoneWristL;
            Transform sh2 = lR ? _rig.BoneShoulderL : _rig.BoneShoulderR;
            Transform el2 = lR ? _rig.BoneElbowL : _rig.BoneElbowR;
            Transform wr2 = lR ? _rig.BoneWristL : _rig.BoneWristR;
            float now = Time.time;
            if (_seize > 0.001f)
            {
                // Nod and shake scale with the eased weight, and jolt deepens the hunch and widens
                // the arms. Perlin noise at different speeds and offsets gives the trembling.
                float raise = _seize * _seize * (3f - 2f * _seize);
                float jolt = _jolt;
                float shake = 0.035f;
                float n0 = Mathf.PerlinNoise(now * 17f, 0.3f) - 0.5f;
                float n1 = Mathf.PerlinNoise(now * 19f, 4.1f) - 0.5f;
                float n2 = Mathf.PerlinNoise(now * 23f, 8.7f) - 0.5f;
                float nod = (7f + 9f * jolt) * raise;
                float snap = n0 * 2.4f * raise;
                if (_rig.BoneThoracic) _rig.BoneThoracic.localRotation *= Quaternion.Euler(-nod + snap, 0f, n1 * 1.6f * raise);
                if (_rig.BoneUpperBody) _rig.BoneUpperBody.localRotation *= Quaternion.Euler(-nod * 0.6f, 0f, 0f);
                if (_rig.BoneHead) _rig.BoneHead.localRotation *= Quaternion.Euler(-(10f + 10f * jolt) * raise + n2 * 3f * raise, n0 * 2f * raise, 0f);
                // One set of arm directions serves both sides by flipping side: sign 1 poses the
                // right-hand arm, and -1 poses the other.
                foreach (int sideSign in new[] { 1, -1 })
                {
                    Vector3 s = side * sideSign;
                    Vector3 upper = (Vector3.down * 0.9f + s * (0.32f + 0.22f * jolt) - fwd * (0.1f + 0.12f * jolt) + (s * n0 + fwd * n1) * shake).normalized;
                    Vector3 fore = (Vector3.down * 0.85f + s * (0.26f + 0.2f * jolt) + fwd * 0.16f + (fwd * n2 - s * n1) * shake).normalized;
                    if (sideSign > 0) Arm(sh, el, wr, upper, fore, raise);
                    else Arm(sh2, el2, wr2, upper, fore, raise);
                }
            }
            if (_reach > 0.001f && _reachAt != null && sh != null && el != null && wr != null)
            {
                float reach = _reach * _reach * (3f - 2f * _reach);
                Vector3 s = sh.position;
                Vector3 to3 = _reachAt() - s;
                float La = (el.position - s).magnitude;
                float Lb = (wr.position - el.position).magnitude;
                if (La > 0.001f && Lb > 0.001f)
                {
                    Vector3 want = to3;
                    // The target is rewritten in side, up and forward terms and kept in front of
                    // the body: at least 0.12 forward, or -0.25 when it is well out to the right,
                    // and more when reaching across the body. Example: a target 0.3 across gives
                    // at least 0.22 + 0.4 * 0.3 = 0.34 forward.
                    Vector3 lift = new Vector3(Vector3.Dot(want, side), want.y, Vector3.Dot(want, fwd));
                    lift.z = Mathf.Max(lift.z, lift.x > 0.3f ? -0.25f : 0.12f);
                    if (lift.x < -0.05f) lift.z = Mathf.Max(lift.z, 0.22f + 0.4f * Mathf.Min(0.5f, -lift.x));
                    want = side * lift.x + Vector3.up * lift.y + fwd * lift.z;
                    float La2 = Mathf.Clamp(want.magnitude, Mathf.Abs(La - Lb) + 0.02f, La + Lb - 0.01f);
                    Vector3 axis = want.sqrMagnitude > 1e-06f ? want.normalized : fwd;
                    Vector3 pole = Vector3.down * 0.8f + side * 0.55f - fwd * 0.2f;
                    pole -= axis * Vector3.Dot(pole, axis);
                    pole = pole.sqrMagnitude > 1e-06f ? pole.normalized : Vector3.down;
                    float a = (La * La - Lb * Lb + La2 * La2) / (2f * La2);
                    float h = Mathf.Sqrt(Mathf.Max(0f, La * La - a * a));
                    Vector3 point = s + axis * a + pole * h;
                    Vector3 wristAt = s + axis * La2;
                    Arm(sh, el, wr, (point - s).normalized, (wristAt - point).normalized, reach);
                }
            }
        }

        /// <summary>
        /// Swings the upper arm to point along upper and the forearm along fore, each blended by w
        /// in world space. The shoulder goes first because turning it moves the elbow and wrist,
        /// and the forearm is then measured from the moved bones.
        /// </summary>
        private static void Arm(Transform shoulder, Transform elbow, Transform wrist, Vector3 upper, Vector3 fore, float w)
        {
            if (shoulder == null || elbow == null || wrist == null) return;
            Vector3 before = elbow.position - shoulder.position;
            if (before.sqrMagnitude > 1e-08f)
                shoulder.rotation = Quaternion.Slerp(shoulder.rotation, Quaternion.FromToRotation(before, upper) * shoulder.rotation, w);
            Vector3 was = wrist.position - elbow.position;
            if (was.sqrMagnitude > 1e-08f)
                elbow.rotation = Quaternion.Slerp(elbow.rotation, Quaternion.FromToRotation(was, fore) * elbow.rotation, w);
        }

        /// <summary>
        /// Gun prop state: _gunKick is recoil decaying at 7 per second, _gunEase is the eased carry
        /// pose, and _gunEaseTo is its target.
        /// </summary>
        private SwingGunProp _gun;
        private float _gunKick;
        private float _gunEase;
        private float _gunEaseTo;
        /// <summary>
        /// These times start far in the past, so no gun counts as seen at load.
        /// </summary>
        private float _gunSeenUntil = -99f;
        private float _gunOnUntil = -99f;
        private float _gunBackAt = -99f;
        /// <summary>
        /// Blend rates, in weight per second, for the arm layers; the matching setters replace
        /// them.
        /// </summary>
        private float _handsRate = 2.5f, _aimRate = 3f, _reachRate = 2.5f, _seizeRate = 3f;
        private readonly SwingBipedAnim.Memory _gunMem = new SwingBipedAnim.Memory();
        /// <summary>
        /// Whether the gun prop is shown; GunShown keeps it in step with the prop's active state.
        /// </summary>
        private bool _gunOn;

        public SwingGunProp Gun => _gun;

        public bool Armed => _gun != null && _gun.root != null && _gunOn;

        /// <summary>
        /// Swaps in a gun prop. A different previous prop's root is touched for replay and
        /// destroyed. The new prop is parented to the actor and starts hidden, and GunHands shows
        /// it on the next standing frame. A null gun, or one without a root, just clears the gun.
        /// </summary>
        public void Arm(SwingGunProp gun)
        {
            if (_gun != null && !ReferenceEquals(_gun, gun))
            {
                if (_gun.root != null)
                {
                    SwingReplay.Touch(_gun.root);
                    Destroy(_gun.root.gameObject);
                }
            }
            _gun = gun;
            _gunOn = false;
            _gunMem.HandsSet = false;
            if (gun == null || gun.root == null) { _gun = null; return; }
            gun.root.SetParent(transform, true);
            gun.root.gameObject.SetActive(false);
        }

        public SwingGunProp ArmRifle()
        {
            var g = SwingGunProp.Rifle(transform);
            Arm(g);
            return g;
        }

        public SwingGunProp ArmPistol()
        {
            var g = SwingGunProp.Pistol(transform);
            Arm(g);
            return g;
        }

        /// <summary>
        /// Target for the eased carry pose; GunHands moves toward it at 8 per second and fades the
        /// pose out as aim rises.
        /// </summary>
        public void Ease(bool on) { _gunEaseTo = on ? 1f : 0f; }

        /// <summary>
        /// With a shown gun, the prop's muzzle divided by U; otherwise a point 0.17 above the chest
        /// and 0.8 ahead.
        /// </summary>
        public Vector3 Muzzle
        {
            get
            {
                if (Armed) return _gun.MuzzleWorld / U;
                Vector3 f = new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
                return Chest + Vector3.up * 0.17f + f * 0.8f;
            }
        }

        /// <summary>
        /// Starts a 0.06 s flash and full recoil; both decay in GunHands.
        /// </summary>
        public void Fired()
        {
            if (_gun == null) return;
            _gun.flashT = 0.06f;
            _gunKick = 1f;
        }

        /// <summary>
        /// Shows or hides the prop only when the state changes, touching it for replay. Hiding also
        /// clears the hand memory, so the hands are placed afresh next time.
        /// </summary>
        private void GunShown(bool on)
        {
            if (_gun == null || _gun.root == null || _gunOn == on) return;
            _gunOn = on;
            SwingReplay.Touch(_gun.root);
            _gun.root.gameObject.SetActive(on);
            if (on) { SwingReplay.Touch(_gun.root); }
            else _gunMem.HandsSet = false;
        }

        /// <summary>
        /// Feeds SwingBipedAnim the eased aim, the aim direction from between the shoulders in
        /// upper-body space, the carry pose faded out as aim rises, and the recoil. Then it fits
        /// the prop to the wrists, shows the prop on first use and steps the flash.
        /// </summary>
        private void GunHands(float dt)
        {
            Transform up = _rig.BoneUpperBody;
            if (up == null) return;
            float aim = _aim * _aim * (3f - 2f * _aim);
            Vector3 point = Vector3.zero;
            if (aim > 0.001f && _aimAt != null)
            {
                Vector3 head = _rig.BoneShoulderR != null && _rig.BoneShoulderL != null
                    ? (_rig.BoneShoulderR.position + _rig.BoneShoulderL.position) * 0.5f
                    : Chest;
                Vector3 w = _aimAt() - head;
                if (w.sqrMagnitude > 0.000001f) point = Quaternion.Inverse(up.rotation) * w.normalized;
            }
            _gunKick = Mathf.Max(0f, _gunKick - dt * 7f);
            _gunEase = Mathf.MoveTowards(_gunEase, _gunEaseTo, dt * 8f);
            float raise = _gunEase * (1f - aim);
            SwingBipedAnim.GunArms(_rig, aim, point, raise, _gunKick, _gunMem, dt, _gun.GripApart);
            _gun.FitToWrists(_rig);
            if (!_gunOn) GunShown(true);
            _gun.StepFlash(dt);
        }

        /// <summary>
        /// Plays a footstep at every half phase unit, alternating left and right ankles, but only
        /// at 1 or more rig units per second. _phaseWas is updated even when silent, so each
        /// crossing is counted once. Loudness reaches full at 9, and it is halved when sp comes
        /// from turning or backing rather than walking. Example: walking at 4.5 with stepLoud 1
        /// gives a loudness of 0.5 and a volume of 0.725.
        /// </summary>
        private void Steps(float sp)
        {
            int lap = Mathf.FloorToInt(_walkPhase * 2f);
            int was = Mathf.FloorToInt(_phaseWas * 2f);
            _phaseWas = _walkPhase;
            if (lap == was || sp < 1f) return;
            Transform foot = (lap & 1) == 0 ? _rig.BoneAnkleL : _rig.BoneAnkleR;
            Vector3 at = foot != null ? foot.position : Feet;
            float loud = Mathf.Clamp01(sp / 9f) * stepLoud * (_speed * U >= sp - 0.01f ? 1f : 0.5f);
            SwingSfx.Scene(stepSound, at, 0.45f + 0.55f * loud, 5f, stepCutoff);
            if (gear && UnityEngine.Random.value < 0.5f)
                SwingSfx.Scene("gear_rattle", Chest, 0.3f + 0.35f * loud, 4f, stepCutoff);
        }

        /// <summary>
        /// Carry state: _carryBy is the carrier's rig, _carryFor the lift time, _carryT its elapsed
        /// time, _carryFrom where node 0 started, and _carrySnap a request to jump straight to the
        /// held pose.
        /// </summary>
        private bool _carry;
        private bool _carryFramed;
        private bool _carrySnap;
        private SwingProceduralRig _carryBy;
        private float _carryT;
        private float _carryFor;
        private Vector3 _carryFrom;
        /// <summary>
        /// _cA and _cQ hold the previous frame's seat and the carrier's upper-body rotation; _cV
        /// and _cW hold the seat's last linear and angular velocity.
        /// </summary>
        private Vector3 _cA;
        private Vector3 _cV;
        private Vector3 _cW;

        public bool Carried => _carry;

        public SwingProceduralRig CarriedBy => _carry ? _carryBy : null;

        /// <summary>
        /// Puts a standing actor onto a carrier's shoulder, cancelling walking, tracking, turning
        /// and takes. On a fresh carry the ragdoll captures the current rig pose, unless a heave
        /// already has the ragdoll live, and the brain is set to hold. A positive lift animates the
        /// body up over that many seconds, while zero or less snaps it into place on the first
        /// carry frame.
        /// </summary>
        public void Carry(SwingProceduralRig by, float lift = 0.45f)
        {
            if (by == null || Down || _rig == null || !_rig.RigBuilt) return;
            _blendFor = 0f;
            _marks.Clear();
            _paces.Clear();
            _tracking = false;
            _faceTo = null;
            _speed = 0f;
            _take = null;
            if (!_carry)
            {
                if (!_heaved) _rag.Capture(_rig.ReadRagdollJointsSource());
                _rag.Brain.Hold(_rag, RagMap, _seed);
            }
            _heaved = false;
            _hvRoom = null;
            _carry = true;
            _carryBy = by;
            _carryFor = Mathf.Max(0f, lift);
            _carryT = 0f;
            _carrySnap = lift <= 0f;
            _carryFramed = false;
            _carryFrom = _rag.N[0].pos;
            Debug.Log("[SWING] actor · " + name + " carried by " + by.name + (_carrySnap ? ", put on his shoulder" : ", lifted onto his shoulder"));
        }

        /// <summary>
        /// Releases a carry and teleports. Only when a carry was running and seconds is positive
        /// does it fade from the last ragdoll pose into walking.
        /// </summary>
        public void PutDown(Vector3 feet, float yawDegrees, float seconds = 0.6f)
        {
            bool taken = _carry;
            if (_carry) LetGoOfCarry(false);
            Place(feet, yawDegrees);
            if (taken && seconds > 0f) StartBlend(seconds);
        }

        /// <summary>
        /// Ends a carry and turns a holding brain off. With asBody, the last carry velocity becomes
        /// the walking speed and direction, and true is returned so callers know the ragdoll is
        /// already live and skip capturing a new pose.
        /// </summary>
        private bool LetGoOfCarry(bool asBody)
        {
            if (!_carry) return false;
            _carry = false;
            _carryBy = null;
            _carryFramed = false;
            if (_rag.Brain.mode == SwingRagdollBrain.Mode.Held)
                _rag.Brain.mode = SwingRagdollBrain.Mode.Off;
            if (!asBody) return false;
            Vector3 flat = new Vector3(_cV.x, 0f, _cV.z) / U;
            _speed = flat.magnitude;
            if (_speed > 0.05f) _moveDir = flat / _speed; else _speed = 0f;
            return true;
        }

        private Quaternion _cQ = Quaternion.identity;
        /// <summary>
        /// Moves the held ragdoll with the carrier each frame. The nodes are first moved rigidly
        /// with the carrier's motion since last frame, pushed by changes in that motion, posed by
        /// the brain toward the shoulder, simulated, kept out of walls and copied back to the rig.
        /// If the carrier's bones are gone, a live actor is set down on the ground below its pelvis
        /// node and a downed one is simply released.
        /// </summary>
        private void CarryStep(float dt)
        {
            SwingProceduralRig by = _carryBy;
            Transform upper = by != null && by.RigBuilt ? by.BoneUpperBody : null;
            Transform sr = by != null ? by.BoneShoulderR : null;
            Transform sl = by != null ? by.BoneShoulderL : null;
            if (upper == null || sr == null || sl == null)
            {
                if (Down) { LetGoOfCarry(false); return; }
                Vector3 at = _rag.N[0].pos / U;
                float g = SwingCityBoxes.GroundHeightAt(at.x * U, at.z * U, at.y * U) / U;
                Debug.Log("[SWING] actor · " + name + ": nobody's shoulder any more, set down");
                PutDown(new Vector3(at.x, Mathf.Min(g, at.y), at.z), Yaw, 0.6f);
                return;
            }
            Vector3 side = upper.right, rise = upper.up, fwd = upper.forward;
            // The seat lies over whichever carrier shoulder is toward his upper body's right,
            // raised 0.19 and moved out 0.09, in rig units.
            Vector3 seat = ((Vector3.Dot(sr.position - sl.position, side) >= 0f ? sr : sl).position + rise * 0.19f + side * 0.09f) * U;
            Quaternion q = upper.rotation;
            var n = _rag.N;
            // Rigid follow: each node and its previous position move with the seat's shift and the
            // carrier's turn since last frame, so plain frame-to-frame motion alone does not make
            // the body lag.
            if (_carryFramed)
            {
                Quaternion turn = q * Quaternion.Inverse(_cQ);
                for (int i = 0; i < 15; i++)
                {
                    var nd = n[i];
                    nd.pos = seat + turn * (nd.pos - _cA);
                    nd.prev = seat + turn * (nd.prev - _cA);
                    nd.lastGood = nd.pos;
                }
                _carryFrom = seat + turn * (_carryFrom - _cA);
                Vector3 jump = seat - _cA;
                // A seat jump beyond this squared distance in one frame is treated as a teleport:
                // the velocities reset and no push is given.
                if (jump.sqrMagnitude > 411.27844f)
                {
                    _cV = Vector3.zero; _cW = Vector3.zero;
                }
                else
                {
                    // The change in seat velocity and spin since last frame, each clamped, is
                    // added to each node's previous position with that node's Lurch weight, so the
                    // carrier's acceleration shows as a swing of the body.
                    Vector3 vel = (seat - _cA) / dt;
                    turn.ToAngleAxis(out float deg, out Vector3 axis);
                    if (deg > 180f) deg -= 360f;
                    Vector3 w = Mathf.Abs(deg) > 0.001f && !float.IsNaN(axis.x) && !float.IsInfinity(axis.x)
                        ? axis * (deg * Mathf.Deg2Rad / dt) : Vector3.zero;
                    Vector3 de = Vector3.ClampMagnitude(vel - _cV, 45f);
                    Vector3 dw = Vector3.ClampMagnitude(w - _cW, 40f);
                    for (int i = 0; i < 15; i++)
                    {
                        Vector3 push = Vector3.ClampMagnitude(de + Vector3.Cross(dw, n[i].pos - seat), 45f);
                        n[i].prev += push * (Lurch[i] * _rag.h);
                    }
                    _cV = vel; _cW = w;
                }
            }
            else { _cV = Vector3.zero; _cW = Vector3.zero; }
            _cA = seat;
            _cQ = q;
            _carryFramed = true;
            SwingCarry.CarriedInWater(_rag.Brain, _rag, by, _cV, dt);
            _carryT += dt;
            // Lift progress is smoothstepped. The path runs from the start position to the seat
            // along an upward arc that peaks halfway through the lift.
            float u = _carryFor > 0f ? Mathf.Clamp01(_carryT / _carryFor) : 1f;
            u = u * u * (3f - 2f * u);
            Vector3 pass = Vector3.Lerp(_carryFrom, seat, u) + rise * (0.8112f * Mathf.Sin(u * Mathf.PI));
            Transform wp = by.BoneRoot; Transform bn = by.BoneHead;
            Vector3 wPt = (upper.position + rise * 0.12f) * U;
            Vector3 hPt = ((wp != null ? wp.position : upper.position) - rise * 0.36f) * U;
            Vector3 bPt = (bn != null ? bn.position : upper.position + rise * 0.5f) * U;
            _rag.Brain.HoldFrame(pass, side, rise, fwd, wPt, hPt, 0.8788f, bPt, 1.014f);
            // Snapping puts every node exactly on its held target with no motion, once.
            if (_carrySnap)
            {
                _carrySnap = false;
                _rag.Brain.HeldPoseNow();
                for (int i = 0; i < 15; i++) { var nd = n[i]; nd.lastGood = nd.prev = nd.pos = _rag.Brain.HeldTarget(i); }
            }
            _rag.Advance(dt);
            // Walls are checked from the current point on the lift path, which is the seat once
            // the lift is done.
            KeepOffWalls(Vector3.Lerp(_carryFrom, seat, u) / U);
            Vector3 at2 = n[0].pos / U;
            // Feet follow node 0 across the ground but take the carrier's height, and the actor
            // faces away from the carrier's forward.
            Feet = new Vector3(at2.x, by.transform.position.y, at2.z);
            Vector3 back = -fwd; back.y = 0f;
            if (back.sqrMagnitude > 0.0001f) _facing = Mathf.Atan2(back.x, back.z);
            _rig.transform.position = Feet;
            _rig.transform.rotation = Quaternion.identity;
            _rig.PoseFromRagdoll(_rag);
            HeadOnBody();
        }

        /// <summary>
        /// For nodes 1 to 14, casts from the anchor to the node plus a pad of 0.7 times the node's
        /// radius. A node behind the nearest hit without a rigidbody is pulled back to that hit
        /// minus the pad, with its motion zeroed. Node 0, and nodes within 0.05 of the anchor, are
        /// left alone.
        /// </summary>
        private void KeepOffWalls(Vector3 from)
        {
            var nodes = _rag.N;
            for (int i = 1; i < 15; i++)
            {
                var nd = nodes[i];
                Vector3 d = nd.pos / U - from;
                float dist = d.magnitude;
                if (dist < 0.05f) continue;
                float pad = nd.r / U * 0.7f;
                Vector3 dir = d / dist;
                int n = Physics.RaycastNonAlloc(from, dir, _rays, dist + pad, ~4, QueryTriggerInteraction.Ignore);
                float hit = float.MaxValue;
                for (int k = 0; k < n; k++)
                {
                    var col = _rays[k].collider;
                    if (col == null || col.attachedRigidbody != null || _rays[k].distance <= 0f) continue;
                    if (_rays[k].distance < hit) hit = _rays[k].distance;
                }
                if (hit == float.MaxValue) continue;
                float back = Mathf.Max(0f, hit - pad);
                if (back >= dist) continue;
                Vector3 p = (from + dir * back) * U;
                nd.pos = p; nd.prev = p; nd.lastGood = p;
            }
        }

        /// <summary>
        /// Shared by all actors; RaycastNonAlloc returns at most eight hits into it.
        /// </summary>
        private static readonly RaycastHit[] _rays = new RaycastHit[8];

        /// <summary>
        /// Corrects the carried body's spine and arms after the ragdoll pose. The spine and head
        /// are reset, and the thoracic and upper body bend by up to 30 and 45 degrees toward node
        /// 2, taken 75 percent of the way to its held target. The shoulders and elbows are then
        /// aimed at nodes 4, 5, 7 and 8.
        /// </summary>
        private void HeadOnBody()
        {
            Transform upper = _rig.BoneUpperBody;
            Transform thorax = _rig.BoneThoracic;
            if (upper == null) return;
            if (_rig.BoneLumbar) _rig.BoneLumbar.localRotation = Quaternion.identity;
            if (thorax) thorax.localRotation = Quaternion.identity;
            upper.localRotation = Quaternion.identity;
            if (_rig.BoneHead) _rig.BoneHead.localRotation = Quaternion.identity;
            var nodes = _rag.N;
            Vector3 along = Vector3.Lerp(nodes[2].pos, _rag.Brain.HeldTarget(2), 0.75f) / U - upper.position;
            if (along.sqrMagnitude > 1e-06f)
            {
                along.Normalize();
                if (thorax) thorax.rotation = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(upper.up, along), 30f) * thorax.rotation;
                upper.rotation = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(upper.up, along), 45f) * upper.rotation;
            }
            AimBone(_rig.BoneShoulderL, nodes[4].pos / U);
            AimBone(_rig.BoneElbowL, nodes[5].pos / U);
            AimBone(_rig.BoneShoulderR, nodes[7].pos / U);
            AimBone(_rig.BoneElbowR, nodes[8].pos / U);
        }

        private static void AimBone(Transform bone, Vector3 target)
        {
            if (bone == null) return;
            Vector3 was = target - bone.position;
            if (was.sqrMagnitude < 1e-08f) return;
            bone.rotation = Quaternion.FromToRotation(bone.TransformDirection(Vector3.down), was.normalized) * bone.rotation;
        }

        private bool _heaved;
        private Transform _hvRoom;
        private Bounds _hvBox;
        private int _hvAxis;

        public bool Heaved => _heaved;

        /// <summary>
        /// Throws a carried, living actor off the shoulder, keeping the carry velocity as walking
        /// state. With a room, the exit wall is the axis along which node 0 lies farthest out
        /// relative to the box's extents, together with its side. The ragdoll is launched with
        /// velocity and given the flat direction through Think.
        /// </summary>
        public void Heave(Vector3 velocity, Transform room, Bounds inside)
        {
            if (!_carry || Down || _rig == null || !_rig.RigBuilt) return;
            LetGoOfCarry(true);
            _heaved = true;
            _hvRoom = room;
            _hvBox = inside;
            _hvAxis = 0;
            _hvSide = -1f;
            if (room != null)
            {
                Vector3 local = room.InverseTransformPoint(_rag.N[0].pos / U) - inside.center;
                Vector3 ext = inside.extents;
                float worst = -1f;
                // Example: node 0 at local offset (0.9, 0.2, 0.1) in a box with extents (1, 1.5,
                // 2) scores 0.9, 0.13 and 0.05, so the exit wall is on the positive x side.
                for (int i = 0; i < 3; i++)
                {
                    float over = Mathf.Abs(local[i]) / Mathf.Max(0.01f, ext[i]);
                    if (over > worst) { worst = over; _hvAxis = i; _hvSide = local[i] >= 0f ? 1f : -1f; }
                }
            }
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
            _rag.Launch(velocity * U, flat.x, flat.z, 0f, 0f);
            _rag.Think(flat, 30f, -1, false, true, Body * U);
            _marks.Clear();
            _speed = 0f;
            Debug.Log("[SWING] actor · " + name + " heaved off a shoulder at " + velocity.magnitude.ToString("0.0") + " m/s");
        }

        /// <summary>
        /// Simulates the heave. The ground is the room's floor when a room was given, or the street
        /// surface otherwise, and Feet follows node 0 on it.
        /// </summary>
        private void HeavedStep(float dt)
        {
            _rag.Advance(dt);
            if (_hvRoom != null) KeepInRoom();
            Vector3 at = _rag.N[0].pos / U;
            float ground = _hvRoom != null
                ? _hvRoom.TransformPoint(new Vector3(0f, _hvBox.min.y, 0f)).y
                : SwingCityBoxes.StreetSurfaceHeightAt(at.x * U, at.z * U) / U;
            Feet = new Vector3(at.x, ground, at.z);
            _rig.transform.position = Feet;
            _rig.transform.rotation = Quaternion.identity;
            _rig.PoseFromRagdoll(_rag);
        }

        private float _hvSide = -1f;

        /// <summary>
        /// Keeps nodes inside the room except through the exit wall. Nodes already past the wall
        /// plane on the exit side are left free. The rest are clamped inside the box shrunk by 0.8
        /// of their radius, except that the exit side of the exit axis is not clamped. On an axis
        /// where the box is narrower than twice the pad, the coordinate goes to the centre. Moved
        /// nodes lose their motion.
        /// </summary>
        private void KeepInRoom()
        {
            var nodes = _rag.N;
            Vector3 lo = _hvBox.min, hi = _hvBox.max;
            float wallP = _hvSide > 0f ? hi[_hvAxis] : lo[_hvAxis];
            for (int i = 0; i < 15; i++)
            {
                var nd = nodes[i];
                Vector3 l = _hvRoom.InverseTransformPoint(nd.pos / U);
                if ((l[_hvAxis] - wallP) * _hvSide > 0f) continue;
                float pad = nd.r / U * 0.8f;
                Vector3 p = l;
                for (int a = 0; a < 3; a++)
                {
                    float mn = lo[a] + pad, mx = hi[a] - pad;
                    if (a == _hvAxis)
                    {
                        if (_hvSide < 0f) mn = Mathf.Min(mn, l[a]); else mx = Mathf.Max(mx, l[a]);
                    }
                    if (mn > mx) mn = mx = (lo[a] + hi[a]) * 0.5f;
                    p[a] = Mathf.Clamp(p[a], mn, mx);
                }
                if ((p - l).sqrMagnitude < 0.0000000001f) continue;
                Vector3 back = _hvRoom.TransformPoint(p) * U;
                nd.pos = back; nd.prev = back; nd.lastGood = back;
            }
        }

        /// <summary>
        /// Picks up a downed actor's body into the held brain mode, passing will to the brain.
        /// Unlike Carry, it keeps the running ragdoll instead of capturing a pose.
        /// </summary>
        public void CarryBody(SwingProceduralRig by, float lift = 0.45f, float will = 0f)
        {
            if (by == null || !Down || _carry || _rig == null || !_rig.RigBuilt) return;
            _rag.Brain.Hold(_rag, RagMap, _seed, will);
            _carry = true;
            _carryBy = by;
            _heaved = false;
            _hvRoom = null;
            _carryFor = Mathf.Max(0f, lift);
            _carryT = 0f;
            _carrySnap = lift <= 0f;
            _carryFramed = false;
            _carryFrom = _rag.N[0].pos;
            Debug.Log("[SWING] actor · " + name + "'s body carried by " + by.name);
        }

        /// <summary>
        /// Only a living actor that is being carried can drown. It becomes down and dead while
        /// staying carried, its brain goes limp, and onDown fires.
        /// </summary>
        public void Drowned(bool his)
        {
            if (Down || !_carry) return;
            Down = true;
            DownToRound = false;
            DownDead = true;
            DownByHim = his;
            _marks.Clear();
            _rag.Brain.alive = false;
            _rag.Brain.heldWill = 0f;
            Debug.Log("[SWING] actor · " + name + " drowned on a shoulder" + (his ? " (his hand)" : ""));
            onDown?.Invoke(this);
        }

        /// <summary>
        /// Ends a carry: a living actor is put down where it is with a 0.6 s blend, and a body is
        /// released into the ragdoll.
        /// </summary>
        public void LayDown()
        {
            if (!_carry) return;
            if (!Down) PutDown(Feet, Yaw, 0.6f);
            else LetGoOfCarry(false);
        }

        /// <summary>
        /// Throws whatever is carried; SwingStoryApex may adjust the velocity and direction first.
        /// A body is released and launched. A living actor is heaved with no room, then launched
        /// again along dir and given Think's stronger settings.
        /// </summary>
        public void Fling(Vector3 velocity, Vector3 dir)
        {
            if (!_carry || _rig == null || !_rig.RigBuilt) return;
            SwingStoryApex.AimDamThrow(this, ref velocity, ref dir);
            if (Down)
            {
                LetGoOfCarry(false);
                _rag.Launch(velocity * U, dir.x, dir.z, 18f, 0f);
                _rag.Think(dir, 150f, -1, false, true, Body * U);
                Debug.Log("[SWING] actor · " + name + "'s body thrown at " + velocity.magnitude.ToString("0.0") + " m/s");
                return;
            }
            Heave(velocity, null, default);
            _rag.Launch(velocity * U, dir.x, dir.z, 18f, 0f);
            _rag.Think(dir, 150f, -1, true, true, Body * U);
        }

        /// <summary>
        /// Ends a heave and returns whether one was running, so callers can skip capturing a pose.
        /// </summary>
        private bool LetGoOfHeave()
        {
            if (!_heaved) return false;
            _heaved = false;
            _hvRoom = null;
            return true;
        }

        /// <summary>
        /// Reports a thrown body's landing. An actor already down can only be made dead here, once,
        /// with blood and a wound. A heaved actor either dies on landing or stands up at its pelvis
        /// node, facing from node 0 toward node 1 and blending from the ragdoll pose over 0.9 s.
        /// Any other actor is ignored.
        /// </summary>
        public void Landed(bool dead, Vector3 at, Vector3 dir, float wound)
        {
            if (Down)
            {
                if (dead && !DownDead)
                {
                    DownDead = true; _rag.Brain.alive = false;
                    if (SwingBreakable.GoreOn)
                        SwingBreakable.BloodSpray(at, (dir + Vector3.up * 0.6f).normalized, 30f);
                    Wound(at, dir, wound);
                }
                return;
            }
            if (!_heaved) return;
            if (dead)
            {
                _heaved = false; _hvRoom = null;
                Down = true; DownToRound = false; DownDead = true; DownByHim = true;
                _rag.Brain.alive = false;
                if (SwingBreakable.GoreOn)
                    SwingBreakable.BloodSpray(at, (dir + Vector3.up * 0.6f).normalized, 30f);
                Wound(at, dir, wound);
                SwingSfx.PersonHit(this, at, true, false, true, false, false);
                Debug.Log("[SWING] actor · " + name + " killed by the landing");
                onDown?.Invoke(this);
                return;
            }
            Vector3 a = _rag.N[0].pos / U;
            float g = SwingCityBoxes.GroundHeightAt(a.x * U, a.z * U, (a.y + 0.6f) * U) / U;
            Vector3 head = _rag.N[1].pos - _rag.N[0].pos; head.y = 0f;
            float yaw = head.sqrMagnitude > 0.0001f ? Mathf.Atan2(head.x, head.z) * Mathf.Rad2Deg : Yaw;
            // The actor is lowered to the ground if it is above it but never raised, and Place
            // clears the heave.
            Place(new Vector3(a.x, Mathf.Min(g, a.y), a.z), yaw);
            StartBlend(0.9f);
            SwingSfx.PersonHit(this, at, false, false, true, false, false);
            Debug.Log("[SWING] actor · " + name + " landed, gets up");
        }

        private Transform[] _blendBones;
        private Quaternion[] _blendRot;
        private Quaternion[] _blendLive;
        private Vector3 _blendPos;
        private float _blendT;
        private float _blendFor;

        /// <summary>
        /// Snapshots the world rotations of the 17 main bones and the root position, so BlendOut
        /// can fade from this pose into the animation. Missing bones are stored as identity and
        /// skipped later.
        /// </summary>
        private void StartBlend(float seconds)
        {
            if (_rig == null || _rig.BoneRoot == null) return;
            var r = _rig;
            _blendBones = new[] { r.BoneRoot, r.BoneLumbar, r.BoneThoracic, r.BoneUpperBody, r.BoneHead,
                r.BoneShoulderL, r.BoneElbowL, r.BoneWristL, r.BoneShoulderR, r.BoneElbowR, r.BoneWristR,
                r.BoneHipL, r.BoneKneeL, r.BoneAnkleL, r.BoneHipR, r.BoneKneeR, r.BoneAnkleR };
            if (_blendRot == null || _blendRot.Length != _blendBones.Length)
            { _blendRot = new Quaternion[_blendBones.Length]; _blendLive = new Quaternion[_blendBones.Length]; }
            for (int i = 0; i < _blendBones.Length; i++)
                _blendRot[i] = _blendBones[i] != null ? _blendBones[i].rotation : Quaternion.identity;
            _blendPos = _rig.BoneRoot.position;
            _blendT = 0f;
            _blendFor = Mathf.Max(0.05f, seconds);
        }

        /// <summary>
        /// Runs after all posing in LateUpdate: it reads the freshly animated pose and slerps from
        /// the snapshot toward it by smoothstepped progress, stopping once progress reaches 1.
        /// Example: a 0.6 s blend at 0.3 s gives a progress of 0.5, halfway.
        /// </summary>
        private void BlendOut(float dt)
        {
            _blendT += dt;
            float u = Mathf.Clamp01(_blendT / _blendFor);
            if (u >= 1f || _blendBones == null || _rig.BoneRoot == null) { _blendFor = 0f; return; }
            u = u * u * (3f - 2f * u);
            for (int i = 0; i < _blendBones.Length; i++)
                _blendLive[i] = _blendBones[i] != null ? _blendBones[i].rotation : Quaternion.identity;
            _rig.BoneRoot.position = Vector3.Lerp(_blendPos, _rig.BoneRoot.position, u);
            for (int i = 0; i < _blendBones.Length; i++)
                if (_blendBones[i] != null) _blendBones[i].rotation = Quaternion.Slerp(_blendRot[i], _blendLive[i], u);
        }

        /// <summary>
        /// Non-lethal knockdown. The horizontal part of velocity sets the push direction, and the
        /// force is 9 times its speed clamped to 20..70, so 3 units per second gives 27; below 0.2
        /// the actor falls along its facing. A carried or heaved ragdoll is reused, otherwise the
        /// current pose is captured.
        /// </summary>
        public void Knock(Vector3 velocity, bool his = true)
        {
            if (Down || _rig == null || !_rig.RigBuilt) return;
            Down = true; DownToRound = false; DownDead = false; DownByHim = his;
            _marks.Clear();
            Vector3 dir = velocity; dir.y = 0f;
            float len = dir.magnitude;
            if (len < 0.2f) dir = new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
            else dir /= len;
            if (!LetGoOfCarry(true) && !LetGoOfHeave()) _rag.Capture(Joints());
            _rag.Launch(new Vector3(dir.x * len * U, 0f, dir.z * len * U), dir.x, dir.z,
                        Mathf.Clamp(len * 9f, 20f, 70f));
            _rag.Think(dir, Mathf.Clamp(len * 9f, 20f, 70f), -1, false, false, Chest * U);
            SwingSfx.Scene("body_fall", Chest, 0.9f, 6f, 22000f);
            Debug.Log("[SWING] actor · " + name + " knocked over at " + len.ToString("0.0") + " m/s");
            onDown?.Invoke(this);
        }

        /// <summary>
        /// Puts a knocked but living actor back on its feet at the given spot and fades from the
        /// ragdoll pose over 1.3 s.
        /// </summary>
        internal void RiseAfterKnock(Vector3 feet, float yaw)
        {
            if (!Down || DownDead) return;
            Down = false;
            _rag.Brain.mode = SwingRagdollBrain.Mode.Off;
            Place(feet, yaw);
            StartBlend(1.3f);
        }

        /// <summary>
        /// shotproof turns shots into a cloth sound, and ghost keeps the actor out of Hit and
        /// Takes.
        /// </summary>
        public bool shotproof;
        public bool ghost;
        public bool noPickUp;
        private SwingEnemyMesh _flesh;
        private bool _hidden;

        /// <summary>
        /// Handles a bullet hit. SwingStoryApex may take the hit instead, and a shotproof actor
        /// only makes a sound. A downed body gets a wound and a push on the ragdoll node nearest
        /// the hit, scaled by holeScale clamped to 0.5..1.6. A standing actor goes down dead,
        /// keeping its walking velocity and falling along the shot, or backward when the shot is
        /// vertical, with a force of at least 20.
        /// </summary>
        public void Shot(Vector3 at, Vector3 dir, float force, float holeScale = 1f, bool his = false)
        {
            if (_rig == null || !_rig.RigBuilt) return;
            if (SwingStoryApex.CanHurtDamMan(this))
            {
                SwingStoryApex.HurtDamMan(this, force, his);
                return;
            }
            if (shotproof)
            {
                SwingSfx.Scene("cloth_turn", Chest, 0.6f, 4f, 22000f);
                return;
            }
            if (Down)
            {
                Wound(at, dir, holeScale);
                Vector3 p = at * U;
                int best = 0;
                float bd = float.MaxValue;
                for (int i = 0; i < 15; i++)
                {
                    float d = (_rag.N[i].pos - p).sqrMagnitude;
                    if (d < bd) { bd = d; best = i; }
                }
                _rag.N[best].prev -= dir.normalized * (9f * Mathf.Clamp(holeScale, 0.5f, 1.6f)) * _rag.h;
                return;
            }

            Down = true; DownToRound = true; DownDead = true; DownByHim = his;
            _marks.Clear();
            Vector3 d2 = dir; d2.y = 0f;
            if (d2.sqrMagnitude < 0.0001f)
                d2 = -new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
            d2.Normalize();
            if (!LetGoOfCarry(true) && !LetGoOfHeave()) _rag.Capture(Joints());
            _rag.Launch(new Vector3(_moveDir.x * _speed * U, 0f, _moveDir.z * _speed * U),
                        d2.x, d2.z, Mathf.Max(force, 20f));
            _rag.Think(d2, Mathf.Max(force, 20f), -1, false, false, at * U);
            if (SwingBreakable.GoreOn)
                SwingBreakable.BloodSpray(at, -dir.normalized, 30f);
            Wound(at, dir, holeScale);
            SwingSfx.PersonHit(this, Chest, true, false, true, false, false);
            Debug.Log("[SWING] actor · " + name + " shot, down");
            onDown?.Invoke(this);
        }

        /// <summary>
        /// Wraps the rig in a SwingEnemyMesh on first use; when SwingStoryApex protects this actor,
        /// null is returned instead.
        /// </summary>
        internal SwingEnemyMesh Flesh
        {
            get
            {
                if (SwingStoryApex.ProtectFinalActor(this)) return null;
                if (_flesh == null && _rig != null && _rig.RigBuilt)
                    _flesh = SwingEnemyMesh.Wrap(_rig.transform, _rig);
                return _flesh;
            }
        }

        internal SwingProceduralRig RigNow => _rig;

        /// <summary>
        /// With gore off, a garment round mark is made when a Flesh exists and
        /// SwingFleshDummy.NotARound is not positive. With gore on, a flesh hole of holeScale is
        /// cut. A zero direction is replaced by forward.
        /// </summary>
        private void Wound(Vector3 at, Vector3 dir, float holeScale)
        {
            if (_rig == null || SwingStoryApex.ProtectFinalActor(this)) return;
            if (!SwingBreakable.GoreOn)
            {
                if (Flesh != null && SwingFleshDummy.NotARound <= 0)
                    SwingGarments.Round(Flesh, at, dir.sqrMagnitude > 1e-06f ? dir.normalized : Vector3.forward);
                return;
            }
            if (_flesh == null) _flesh = SwingEnemyMesh.Wrap(_rig.transform, _rig);
            SwingFleshDummy.Shot(_flesh, at,
                                 dir.sqrMagnitude > 1e-06f ? dir.normalized : Vector3.forward,
                                 holeScale, new Color(0.24f, 0.24f, 0.26f));
        }

        /// <summary>
        /// Ragdoll positions are in rig units; the street surface is sampled there, and the result
        /// is brought back by dividing by U.
        /// </summary>
        private void Limp(float dt)
        {
            _rag.Advance(dt);
            Vector3 a = _rag.N[0].pos;
            Feet = new Vector3(a.x / U, SwingCityBoxes.StreetSurfaceHeightAt(a.x, a.z) / U, a.z / U);
            _rig.transform.position = Feet;
            _rig.transform.rotation = Quaternion.identity;
            _rig.PoseFromRagdoll(_rag);
        }

        /// <summary>
        /// Pairs of indices into _drawn, one pair per segment tested by HitDrawn, with DrawnThick
        /// giving each segment's radius. The pair 2, 2 is a single point, which makes a sphere at
        /// the head.
        /// </summary>
        private static readonly int[] DrawnBones =
            { 0, 1,  0, 9,  0, 12,  9, 12,  3, 6,  1, 2,  2, 2,
              3, 4,  4, 5,  6, 7,  7, 8,  9, 10,  10, 11, 12, 13,  13, 14 };
        private static readonly float[] DrawnThick = { 0.17f, 0.13f, 0.13f, 0.12f, 0.1f, 0.09f, 0.13f, 0.07f, 0.06f, 0.07f, 0.06f, 0.09f, 0.07f, 0.09f, 0.07f };
        /// <summary>
        /// Holds the 15 joint positions last captured by PoseDrawn; _drawnFrame records the frame
        /// of that capture.
        /// </summary>
        private readonly Vector3[] _drawn = new Vector3[15];
        private int _drawnFrame = -9;

        /// <summary>
        /// Finds the actor that a sphere of radius r swept from a to b touches first, by smallest
        /// fraction along the segment, and outputs the hit point. Lying, carried or heaved actors
        /// are tested against their flesh mesh while breaking is on, or else against 0.18-radius
        /// spheres at each node. Actors with a fresh drawn pose use its segments, and the rest are
        /// capsules of radius 0.27 from 0.3 to 1.68 above the feet.
        /// </summary>
        public static SwingActor Hit(Vector3 a, Vector3 b, float r, out Vector3 at)
        {
            at = Vector3.zero;
            SwingActor best = null;
            float bestT = float.MaxValue;
            for (int i = 0; i < All.Count; i++)
            {
                SwingActor g = All[i];
                if (g == null || !g.enabled || g.ghost) continue;
                if (g._hidden && SwingStoryApex.ProtectFinalActor(g)) continue;
                if (g.Down || g._carry || g._heaved)
                {
                    if (g._rig == null || g.shotproof || !g._rig.gameObject.activeInHierarchy) continue;
                    if (SwingBreakable.KeepsBreaking)
                    {
                        if (g._flesh == null)
                            g._flesh = SwingEnemyMesh.Wrap(g._rig.transform, g._rig);
                        if (SwingFleshDummy.LineOn(g._flesh, new Color(0.24f, 0.24f, 0.26f), g._rag,
                                                   a, b, out Vector3 p))
                        {
                            // The mesh hit is ranked by its projection onto the segment, on the
                            // same scale as the fractions from the other tests.
                            float tt = Vector3.Dot(p - a, b - a) / Mathf.Max(1e-06f, (b - a).sqrMagnitude);
                            if (tt < bestT) { bestT = tt; best = g; at = p; }
                        }
                        continue;
                    }
                    Vector3 d = b - a;
                    float dd = d.sqrMagnitude;
                    if (dd < 1e-08f) continue;
                    for (int n = 0; n < 15; n++)
                    {
                        Vector3 p = g._rag.N[n].pos / U;
                        float tt = Mathf.Clamp01(Vector3.Dot(p - a, d) / dd);
                        Vector3 c = a + d * tt;
                        if ((c - p).sqrMagnitude > (0.18f + r) * (0.18f + r) || tt >= bestT) continue;
                        bestT = tt; best = g; at = c;
                    }
                    continue;
                }
                if (g.PoseHeld)
                {
                    if (g.HitDrawn(a, b, r, out float bt, out Vector3 ba) && bt < bestT) { bestT = bt; best = g; at = ba; }
                    continue;
                }
                Vector3 lo = g.Feet + Vector3.up * 0.3f;
                Vector3 hi = g.Feet + Vector3.up * 1.68f;
                float t;
                Closest(a, b, lo, hi, out t, out _, out Vector3 px, out Vector3 py);
                if ((px - py).sqrMagnitude > (0.27f + r) * (0.27f + r)) continue;
                if (t < bestT) { bestT = t; best = g; at = px; }
            }
            return best;
        }

        /// <summary>
        /// Whether the actor can be hurt now: enabled, visible, built, not a ghost, no cutscene
        /// playing, and not shotproof unless SwingStoryApex allows hurting it.
        /// </summary>
        public bool Takes
        {
            get
            {
                if (!isActiveAndEnabled || _hidden) return false;
                if (shotproof && !SwingStoryApex.CanHurtDamMan(this)) return false;
                if (ghost || _rig == null || !_rig.RigBuilt || SwingCutscene.Playing) return false;
                return true;
            }
        }

        /// <summary>
        /// Ragdoll node 1 while down, carried or heaved; the midpoint of the drawn root and upper
        /// body while a drawn pose is fresh; otherwise Chest.
        /// </summary>
        public Vector3 Body => Down || _carry || _heaved ? _rag.N[1].pos / U
                             : PoseHeld ? (_drawn[0] + _drawn[1]) * 0.5f : Chest;
        /// <summary>
        /// A drawn pose counts for up to two frames after capture, and only while the actor stands
        /// and is visible.
        /// </summary>
        public bool PoseHeld => _drawnFrame >= Time.frameCount - 2 && !Down && !_carry && !_heaved && !_hidden;

        /// <summary>
        /// Captures the current bone positions into the same 15-slot order the ragdoll uses, with
        /// wrists and ankles taken from the rig's helpers, plus the pelvis bone found once by name.
        /// </summary>
        public void PoseDrawn()
        {
            var r = _rig;
            if (r == null || !r.RigBuilt || Down || _carry || _heaved) return;
            _drawn[0] = At(r.BoneRoot); _drawn[1] = At(r.BoneUpperBody); _drawn[2] = At(r.BoneHead);
            _drawn[3] = At(r.BoneShoulderL); _drawn[4] = At(r.BoneElbowL); _drawn[5] = r.GetWristWorld(true);
            _drawn[6] = At(r.BoneShoulderR); _drawn[7] = At(r.BoneElbowR); _drawn[8] = r.GetWristWorld(false);
            _drawn[9] = At(r.BoneHipL); _drawn[10] = At(r.BoneKneeL); _drawn[11] = r.GetAnkleWorld(true);
            _drawn[12] = At(r.BoneHipR); _drawn[13] = At(r.BoneKneeR); _drawn[14] = r.GetAnkleWorld(false);
            if (_pelvisBone == null && r.BoneRoot != null) _pelvisBone = r.BoneRoot.Find("Pelvis");
            _drawnPelvis = _pelvisBone != null ? _pelvisBone.position : _drawn[0];
            _drawnFrame = Time.frameCount;
        }
        private Transform _pelvisBone;
        private Vector3 _drawnPelvis;

        /// <summary>
        /// Gives the ragdoll the drawn pose when it is fresh, scaled to rig units with the pelvis
        /// in slot 0; otherwise the rig's own joint read.
        /// </summary>
        private Vector3[] Joints()
        {
            if (_drawnFrame < Time.frameCount - 2) return _rig.ReadRagdollJointsSource();
            var j = new Vector3[15];
            for (int i = 0; i < j.Length && i < _drawn.Length; i++) j[i] = _drawn[i] * U;
            j[0] = _drawnPelvis * U;
            return j;
        }

        private Vector3 At(Transform bone)
        {
            return bone != null ? bone.position : Feet + Vector3.up * 0.9f;
        }

        /// <summary>
        /// Coarse test first: the actor is skipped when the segment passes more than 1.4 plus r
        /// from the root. Each drawn segment is then tested as a capsule of its thickness plus r,
        /// keeping the smallest fraction along a to b.
        /// </summary>
        private bool HitDrawn(Vector3 a, Vector3 b, float r, out float s, out Vector3 at)
        {
            s = float.MaxValue; at = Vector3.zero;
            Vector3 c;
            Closest(a, b, _drawn[0], _drawn[0], out _, out _, out c, out Vector3 head);
            head = c - _drawn[0];
            if (head.sqrMagnitude > (1.4f + r) * (1.4f + r)) return false;
            bool found = false;
            for (int i = 0; i < DrawnThick.Length; i++)
            {
                Closest(a, b, _drawn[DrawnBones[2 * i]], _drawn[DrawnBones[2 * i + 1]], out float t, out _, out Vector3 px, out Vector3 py);
                float keep = DrawnThick[i] + r;
                head = px - py;
                if (head.sqrMagnitude > keep * keep || t >= s) continue;
                s = t; at = px; found = true;
            }
            return found;
        }

        public Vector3 LockPoint => Body;
        /// <summary>
        /// Lockable while hurtable and not dead; the this != null check uses Unity's comparison for
        /// destroyed objects.
        /// </summary>
        public bool Lockable => this != null && Takes && !DownDead;
        public SwingRigRagdoll Rag => _rag;

        /// <summary>
        /// Generic hit used by cones, blasts and other callers. nx and nz give the push direction,
        /// falling back to the facing when near zero. A downed actor is released from any carry and
        /// launched again with carry only. A standing actor goes down, dead if lethal, keeps its
        /// walking velocity plus carry, and is wounded when lethal with a positive wound. Returns
        /// false only when the actor cannot take hits.
        /// </summary>
        public bool Struck(float nx, float nz, float force, float up, bool lethal, Vector3 at, string by, float wound = 0f, Vector3 carry = default, bool his = true)
        {
            if (!Takes) return false;
            if (SwingStoryApex.CanHurtDamMan(this))
            {
                SwingStoryApex.HurtDamMan(this, force, his);
                return true;
            }
            float mag = Mathf.Sqrt(nx * nx + nz * nz);
            Vector3 dir = mag > 0.0001f ? new Vector3(nx / mag, 0f, nz / mag) : new Vector3(Mathf.Sin(_facing), 0f, Mathf.Cos(_facing));
            if (Down)
            {
                if (_carry) LetGoOfCarry(false);
                _rag.Launch(carry, nx, nz, force, up);
                if (lethal && wound > 0f) Wound(at, dir, wound);
                return true;
            }
            Down = true; DownToRound = false; DownDead = lethal; DownByHim = his;
            _marks.Clear();
            if (!LetGoOfCarry(true) && !LetGoOfHeave()) _rag.Capture(Joints());
            _rag.Launch(carry + new Vector3(_moveDir.x * _speed * U, 0f, _moveDir.z * _speed * U), nx, nz, force, up);
            _rag.Think(dir, force, -1, false, false, at * U);
            if (lethal && wound > 0f)
            {
                if (SwingBreakable.GoreOn)
                    SwingBreakable.BloodSpray(at, (dir + Vector3.up * 0.6f).normalized, 30f);
                Wound(at, dir, wound);
            }
            SwingSfx.PersonHit(this, Chest, lethal, false, true, false, false);
            Debug.Log("[SWING] actor · " + name + " " + by + (lethal ? ", dead" : ", down") + (his ? "" : " (not his hand)"));
            onDown?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Nearest standing, hurtable actor within reach of p, measured to a segment from 0.52 to
        /// 1.33 above the feet, or from the drawn root to the upper body while a drawn pose is
        /// fresh.
        /// </summary>
        public static SwingActor Near(Vector3 p, float reach)
        {
            SwingActor best = null;
            float bestD = reach * reach;
            Vector3 along = Vector3.up * 0.81f;
            for (int i = 0; i < All.Count; i++)
            {
                SwingActor g = All[i];
                if (g == null || g.Down || g._carry || g._heaved || !g.Takes) continue;
                Vector3 ai = g.Feet + Vector3.up * 0.52f;
                Vector3 s = along;
                if (g.PoseHeld) { ai = g._drawn[0]; s = g._drawn[1] - g._drawn[0]; }
                float tt = Mathf.Clamp01(Vector3.Dot(p - ai, s) / Mathf.Max(1e-06f, s.sqrMagnitude));
                float d = (ai + s * tt - p).sqrMagnitude;
                if (d >= bestD) continue;
                bestD = d;
                best = g;
            }
            return best;
        }

        /// <summary>
        /// Strikes up to max standing actors whose Body lies between near and far from origin and
        /// inside the cone whose half-angle cosine is cosHalf, pushing them away, or toward the
        /// origin with reel. Iterating from the end keeps the loop valid if a struck actor leaves
        /// All. Whatever remains of max is passed on to SwingAnimals.Cone.
        /// </summary>
        public static int Cone(Vector3 origin, Vector3 dir, float near, float far, float cosHalf,
                               int max, float force, float up, bool reel, string by)
        {
            int hit = 0;
            for (int i = All.Count - 1; i >= 0 && hit < max; i--)
            {
                SwingActor g = All[i];
                if (g == null || g.Down || g._carry || g._heaved || !g.Takes) continue;
                Vector3 d = g.Body - origin;
                float m = d.magnitude;
                if (m < near || m > far) continue;
                if (Vector3.Dot(d, dir) / m < cosHalf) continue;
                float s = reel ? -1f : 1f;
                if (g.Struck(s * d.x / m, s * d.z / m, force, up, false, g.Body, by)) hit++;
            }
            if (hit < max)
                hit += SwingAnimals.Cone(origin, dir, near, far, cosHalf, max - hit, force, up, reel, by);
            return hit;
        }

        /// <summary>
        /// Blast on the ground plane. Actors within radius horizontally and within max(radius, 2.5)
        /// vertically are struck outward, scaled by u = 1 - d / radius times the blast sight
        /// factor. Force and lift run from the rim value to the middle value by u, times min(1, 0.4
        /// + sight), and a u above lethalPast kills with a wound of 1 + u. Example: radius 4,
        /// distance 1 and full sight give u 0.75 at full scaling; sight 0.3 gives u 0.225 at 70
        /// percent.
        /// </summary>
        public static int Ring(Vector3 centre, float radius, float forceRim, float forceMid,
                               float upRim, float upMid, string by, float lethalPast = 2f,
                               bool downToo = false)
        {
            int n = 0;
            if (radius <= 0f) return 0;
            // A cause containing blast counts as his only while SwingCabCrew.HisRound is set;
            // every other cause counts as his.
            bool his = SwingCabCrew.HisRound || by == null || !by.Contains("blast");
            for (int i = All.Count - 1; i >= 0; i--)
            {
                SwingActor g = All[i];
                if (g == null || !g.Takes) continue;
                if (g.Down && !downToo) continue;
                // Actors that SwingCarry.OnHim reports are skipped.
                if (SwingCarry.OnHim(g)) continue;
                Vector3 p = g.Down || g._carry || g._heaved ? g.Body : g.Feet;
                float dx = p.x - centre.x, dz = p.z - centre.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > radius || Mathf.Abs(p.y - centre.y) > Mathf.Max(radius, 2.5f)) continue;
                // rad normalizes the push, and an actor at the very centre gets no horizontal
                // push.
                float rad = d > 1e-3f ? 1f / d : 0f;
                float u = 1f - d / radius;
                float sight = SwingBlastSight.On
                    ? (g.Down || g._carry || g._heaved ? SwingBlastSight.Lying(g.Body, 1.6f, g.transform) : SwingBlastSight.Standing(g.Feet, 1.7f, g.transform))
                    : 1f;
                if (sight < 0.05f) continue;
                u *= sight;
                bool lethal = u > lethalPast;
                bool reached = g.Struck(dx * rad, dz * rad,
                    Mathf.Lerp(forceRim, forceMid, u) * Mathf.Min(1f, 0.4f + sight),
                    Mathf.Lerp(upRim, upMid, u) * Mathf.Min(1f, 0.4f + sight),
                    lethal, g.Body, by, lethal ? 1f + u : 0f, default, his);
                if (reached) n++;
            }
            n += SwingAnimals.Ring(centre, radius, forceRim, forceMid, upRim, upMid, by, lethalPast, downToo);
            return n;
        }

        /// <summary>
        /// Car impact: garments react through Flesh. With gore on, SwingCarGore handles the hit,
        /// and from a flat speed of 3 a coroutine cuts the body in stages.
        /// </summary>
        public void CarStruck(Transform car, Vector3 vel)
        {
            if (_rig == null || !isActiveAndEnabled) return;
            if (Flesh != null) SwingGarments.CarHit(Flesh, vel, vel.magnitude);
            if (!SwingBreakable.GoreOn) return;
            SwingCarGore.StruckRival(car, vel, Feet, null, default, null, null);
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            float sp = flat.magnitude;
            if (sp < 3f) return;
            StartCoroutine(CarCuts(flat / sp, sp));
        }

        /// <summary>
        /// Cuts grow with speed: both knees always, the pelvis above 9, the head above 13. Above
        /// 19, a number of random limbs are cut, 1 + floor((mps - 19) / 6) plus one for gore style
        /// 3 or more, at most 4, each hit three times. Example: 28 gives 2 limbs, or 3 with the
        /// higher style. Short waits spread the cuts out in time.
        /// </summary>
        private System.Collections.IEnumerator CarCuts(Vector3 fwd, float mps)
        {
            var r = _rig;
            float force0 = (0.5f + mps * 0.045f) * Mathf.Min(SwingCarGore.GoreK, 2f);
            Cut(r.BoneKneeL, fwd, force0);
            yield return new WaitForSeconds(0.02f);
            Cut(r.BoneKneeR, fwd, force0);
            if (mps > 9f)
            {
                yield return new WaitForSeconds(0.02f);
                Cut(r.BoneRoot, (fwd + Vector3.down * 0.3f).normalized, 0.4f + mps * 0.04f);
            }
            if (mps > 13f)
            {
                yield return new WaitForSeconds(0.03f);
                Cut(r.BoneHead, (fwd + Vector3.down * 0.5f).normalized, 0.6f + mps * 0.04f);
            }
            if (mps <= 19f) yield break;
            Transform[] limbs = { r.BoneKneeL, r.BoneKneeR, r.BoneHipL, r.BoneHipR, r.BoneElbowL, r.BoneElbowR, r.BoneShoulderL, r.BoneShoulderR };
            int cut = 1 + Mathf.FloorToInt((mps - 19f) / 6f);
            int extra = SwingBreakable.GoreStyle >= 3 ? 1 : 0;
            int gone = Mathf.Clamp(cut + extra, 1, 4);
            for (int i = 0; i < gone; i++)
            {
                Transform bone = limbs[UnityEngine.Random.Range(0, limbs.Length)];
                float force = 1.7f + (mps - 19f) * 0.06f;
                for (int h = 0; h < 3; h++)
                {
                    yield return new WaitForSeconds(0.035f);
                    Cut(bone, (fwd + UnityEngine.Random.insideUnitSphere * 0.6f).normalized, force);
                }
            }
        }

        private void Cut(Transform bone, Vector3 dir, float force)
        {
            if (bone != null) Wound(bone.position, dir, force);
        }

        /// <summary>
        /// Finds the closest points between segments p1-q1 and p2-q2: s and t are the clamped
        /// fractions along each, and c1 and c2 are the points. Degenerate segments are treated as
        /// points. When the unclamped t falls outside 0..1, it is clamped and s is recomputed for
        /// that end.
        /// </summary>
        private static void Closest(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s, out float t, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            if (a <= 1e-08f && e <= 1e-08f) { s = t = 0f; c1 = p1; c2 = p2; return; }
            if (a <= 1e-08f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-08f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float den = a * e - b * b;
                    s = den != 0f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        /// <summary>
        /// Materials and textures shared by a twin and its clones; the last wearer frees them in
        /// OnDestroy, and maps may belong to SwingCharacterSkin.
        /// </summary>
        private sealed class Wardrobe
        {
            public int wearers;
            public readonly List<Material> mats = new List<Material>();
            public readonly List<Texture2D> own = new List<Texture2D>();
            public readonly List<Texture2D> maps = new List<Texture2D>();
        }
    }
}
