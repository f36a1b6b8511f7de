/*
 * Swings door leaves open and shut, and hides or shows groups of room meshes. Each door must be
 * set up with Configure before use; until then it has no collider, so CanInteract is false and it
 * cannot be used. Interact, SetOpen, SwungByAnother and Burst only set a target of 0 or 1. Update
 * then eases the door's progress toward that target and rotates the transform. Enabled doors sit
 * in a shared static list, which Nearest and the twin-leaf lookup search. SwingRoomFlats re-checks
 * its groups every 0.1 s and switches their renderers with forceRenderingOff.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>A door leaf that swings between shut and open, alone or
    /// together with a twin leaf.</summary>
    public sealed class SwingApartmentDoor : MonoBehaviour, ISwingInteractable
    {
        private const float ReachMetres = 1.5f;

        private Vector3 _middleLocal;
        private SwingApartmentDoor _partner;
        private bool _partnerLooked;
        private bool _closing;
        private Transform _knob;
        private Renderer _leaf;
        /// <summary>
        /// Scale from world positions into the source units that _autoReach is measured in;
        /// PollAuto multiplies both positions by it.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Full swing angle; its sign comes from _openSign, so the leaf can open either way.
        /// </summary>
        private const float OpenDegrees = 95.399994f;
        /// <summary>
        /// Progress per second at normal speed: a full swing from 0 to 1 takes 0.4 s.
        /// </summary>
        private const float Rate = 2.5f;
        private float _closedYaw;
        private float _reachSource;
        /// <summary>
        /// Runs from 0 (shut) to 1 (open) and is eased before it becomes rotation.
        /// </summary>
        private float _progress;
        /// <summary>
        /// Only ever 0 or 1; every check tests it against 0.5.
        /// </summary>
        private float _target;
        private bool _auto;
        private float _autoReach;
        private Transform _player;
        private BoxCollider _col;
        private Vector3 _colClosedCentre;
        /// <summary>
        /// Makes sure SwingReplay.Touch fires once when a movement starts, not every frame.
        /// </summary>
        private bool _swingTaped;
        /// <summary>
        /// Holds only enabled doors, because OnEnable adds and OnDisable removes.
        /// </summary>
        private static readonly List<SwingApartmentDoor> _all = new List<SwingApartmentDoor>();
        public static IReadOnlyList<SwingApartmentDoor> All => _all;
        private void OnEnable()
        {
            _all.Add(this);
            SwingInteract.Register(this);
        }
        private void OnDisable()
        {
            _all.Remove(this);
            SwingInteract.Unregister(this);
        }

        /// <summary>
        /// A leaf that is still closing counts as ajar until its progress falls to 0.01.
        /// </summary>
        public bool Ajar => _progress > 0.01f || _target > 0.5f;

        /// <summary>
        /// Kept in the parent's space, so moving the parent carries it along but swinging the leaf
        /// does not.
        /// </summary>
        public Vector3 Middle => transform.parent != null ? transform.parent.TransformPoint(_middleLocal) : _middleLocal;
        public bool CanInteract => isActiveAndEnabled && _col != null;

        // door jammed: interacting only rattles it
        public bool Locked;
        public System.Action<Vector3> Shot;
        public string InteractVerb => !Locked
            ? (_target > 0.5f ? "CLOSE THE DOOR" : "OPEN THE DOOR")
            : "LOCKED";
        // aiming point: the knob, or failing that the middle of the leaf
        public Vector3 Knob => _knob != null ? _knob.position : Middle;
        // kicked free: unlocks and swings open fast
        public void Burst()
        {
            Locked = false;
            // The fast rate holds until progress reaches 0.999; Update then puts it back to Rate.
            _rate = 8f;
            // The swing is quiet so the kick sounds below play instead of the normal open sound;
            // the partner leaf is not moved.
            Swing(true, true);
            SwingSfx.Scene("kick_hit", Middle, 1f, 30f, 22000f);
            SwingSfx.Scene("door_open", Middle, 0.8f, 20f, 22000f);
        }
        public float InteractReach => ReachMetres;
        public Transform InteractRoot => transform;
        public Bounds InteractBounds => _leaf != null ? _leaf.bounds
            : _col != null ? _col.bounds : new Bounds(transform.position, Vector3.one);
        public void InteractRenderers(List<Renderer> into)
            => SwingInteract.RenderersUnder(transform, into);

        public void Interact()
        {
            if (Locked)
            {
                SwingSfx.Scene("gear_rattle", Middle, 0.7f, 14f, 22000f);
                return;
            }
            // The direction comes from the target, not the angle, so a click in mid-swing turns
            // the leaf around.
            bool open = _target <= 0.5f;
            // in a shared room the leaf opens away from the local player
            if (open && SwingNet.InRoom) OpenAwayFromHim();
            Swing(open);
            SwingApartmentDoor partner = Partner();
            if (partner != null) partner.Swing(open);
            // Sends _openSign after OpenAwayFromHim may have flipped it, so other players swing
            // the leaf the same way.
            if (SwingNet.InRoom) SwingNet.DoorSwung(Middle, open, _openSign);
        }

        void OpenAwayFromHim()
        {
            // Only a single leaf that is fully shut may change direction; twin leaves keep their
            // own.
            if (Partner() != null || _progress > 0.01f || _leaf == null) return;
            var self = Object.FindFirstObjectByType<SwingPlayerMotor>();
            if (self == null) return;
            Vector3 toDoor = _leaf.bounds.center - transform.position;
            Vector3 fromHim = self.transform.position - transform.position;
            toDoor.y = 0; fromHim.y = 0;
            // Rotates the offset to the leaf's centre by the open angle, which predicts where the
            // leaf will end up.
            Quaternion swung = Quaternion.Euler(0f, SwingApartmentDoor.OpenDegrees * _openSign, 0f);
            // the opened leaf would swing toward him: flip the direction
            if (Vector3.Dot(swung * toDoor, fromHim) > 0f) _openSign = -_openSign;
        }

        // swung by another player: a shut single leaf takes over their swing direction
        public void SwungByAnother(bool open, float sign)
        {
            // A sign of 0 counts as positive.
            if (open && Partner() == null && _progress <= 0.01f) _openSign = sign < 0 ? -1f : 1f;
            SetOpen(open, false);
        }

        // the close sound plays once the leaf has come to rest shut
        void Swing(bool open, bool quiet = false)
        {
            // A repeat request for the state already targeted does nothing, so no sound plays
            // twice.
            if ((_target > 0.5f) == open) return;
            _target = open ? 1f : 0f;
            // A quiet close clears the flag, so Update plays no close sound when the leaf comes to
            // rest.
            _closing = !open && !quiet;
            if (open && !quiet) SwingSfx.DoorOpen(Middle);
        }

        // open or shut this leaf and its partner
        public void SetOpen(bool open, bool quiet = false)
        {
            Swing(open, quiet);
            SwingApartmentDoor partner = Partner();
            if (partner != null) partner.Swing(open, quiet);
        }

        // closest door within the given radius
        public static SwingApartmentDoor Nearest(Vector3 at, float within)
        {
            SwingApartmentDoor best = null;
            // Squared distances are compared. A door exactly at the radius is left out, and null
            // comes back if none is closer.
            float bestD = within * within;
            foreach (SwingApartmentDoor d in _all)
            {
                if (d == null) continue;
                float dd = (d.Middle - at).sqrMagnitude;
                if (dd < bestD) { bestD = dd; best = d; }
            }
            return best;
        }

        // twin leaf: same closed yaw within 5 degrees, nearest within 1.4 m
        SwingApartmentDoor Partner()
        {
            if (_partnerLooked) return _partner;
            // The result is cached even when it is null, so doors enabled after the first lookup
            // are never thought of.
            _partnerLooked = true;
            // Strictly closer than 1.4 m, and the nearest match wins; A choosing B does not make B
            // choose A.
            float best = 1.4f;
            foreach (SwingApartmentDoor d in _all)
            {
                if (d == null || d == this) continue;
                if (Mathf.Abs(Mathf.DeltaAngle(d._closedYaw, _closedYaw)) > 5f) continue;
                float m = Vector3.Distance(d.Middle, Middle);
                if (m < best) { best = m; _partner = d; }
            }
            return _partner;
        }
        private float _rate = Rate; private float _openSign = 1f;
        public void ConfigureAuto(float closedYawDeg, float openReachSource, float openSign = 1f)
        {
            Configure(closedYawDeg, openReachSource);
            // The sign given here sets which way this leaf opens from its closed yaw.
            _auto = false; _autoReach = openReachSource; _openSign = openSign;
        }

        public void Configure(float closedYawDeg, float reachSource)
        {
            _closedYaw = closedYawDeg;
            _reachSource = reachSource;
            // The collider is looked for under this transform. Without one, CanInteract stays
            // false.
            _col = GetComponentInChildren<BoxCollider>();
            if (_col != null) _colClosedCentre = _col.center;
            // Snaps the leaf to shut; progress is expected to be 0 at this point.
            transform.localRotation = Quaternion.Euler(0f, _closedYaw, 0f);
            _leaf = _col != null ? _col.GetComponent<Renderer>() : GetComponentInChildren<Renderer>();
            foreach (Transform t in transform)
                if (t.name.StartsWith("Knob")) { _knob = t; break; }
            // middle of the leaf, kept in the parent's space
            Vector3 world = _leaf != null ? _leaf.bounds.center : _col != null ? _col.bounds.center : transform.position;
            // Stored relative to the parent so that Middle stays put while the leaf rotates.
            _middleLocal = transform.parent != null ? transform.parent.InverseTransformPoint(world) : world;
        }

        private void Start() => SwingReplay.Keep(transform);   // only Update animates

        private void Update()
        {
            if (_auto) PollAuto();
            float sign = Mathf.Sign(_target - _progress);
            // The 0.0005 dead band matches the movement test below, so the flag resets only once
            // the leaf is at rest.
            if (Mathf.Abs(_target - _progress) <= 0.0005f) _swingTaped = false;
            else if (!_swingTaped) { _swingTaped = true; SwingReplay.Touch(transform); }
            if (Mathf.Abs(_target - _progress) > 0.0005f)
            {
                // At 60 fps and rate 2.5, each step moves about 0.042, clamped to stay between 0
                // and 1.
                _progress = Mathf.Clamp01(_progress + sign * Time.deltaTime * _rate);
                if (_progress >= 0.999f) _rate = Rate;
                // Smoothstep: progress 0.25 gives 0.15625, 0.5 gives 0.5, and 0.75 gives 0.84375.
                float eased = _progress * _progress * (3f - 2f * _progress);
                transform.localRotation = Quaternion.Euler(0f, _closedYaw + OpenDegrees * _openSign * eased, 0f);
                // Plays the close sound once, when a non-quiet close reaches rest.
                if (_closing && _progress <= 0.0005f) { _closing = false; SwingSfx.DoorClose(Middle); }
            }
        }

        // opens when the player comes within _autoReach, measured in source units
        private void PollAuto()
        {
            if (_player == null)
            {
                var m = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (m == null) return;
                _player = m.transform;
            }
            Vector3 p = _player.position * U, d = transform.position * U;
            // Horizontal distance plus a quarter of the height gap: 10 units across and 4 up gives
            // 11.
            float dist = Mathf.Sqrt((p.x - d.x) * (p.x - d.x) + (p.z - d.z) * (p.z - d.z))
                       + Mathf.Abs(p.y - d.y) * 0.25f;
            // 1.35x out: he stopped on the threshold and the leaf asked to close on him again
            _target = dist < _autoReach || (_target > 0.5f && dist < _autoReach * 1.35f) ? 1f : 0f;
        }
        public SwingApartmentDoor() { }
    }

    /// <summary>Shows the flat meshes of a room group only while someone
    /// can see into one of its rooms.</summary>
    public sealed class SwingRoomFlats : MonoBehaviour
    {
        /// <summary>
        /// Used only to scale the camera position for the tower test.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Fallback radius, compared with world-space distance when no sight data is live.
        /// </summary>
        private const float LookInFromM = 110f;
        private readonly List<Group> _groups = new List<Group>(4);
        private SwingApartmentLights _lights;
        private SwingPlayerMotor _motor;
        private float _next;

        public void Configure(SwingApartmentLights lights) { _lights = lights; }

        public void Add(HashSet<int> rooms, Vector3 middleWorld, List<Renderer> drawn)
        {
            // The set and list are kept by reference, so changes made later by the caller show up
            // here.
            _groups.Add(new Group { rooms = rooms, middle = middleWorld, drawn = drawn });
        }

        void Update()
        {
            if (_motor == null) _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            // The flat build runs every frame, ahead of the 0.1 s throttle below.
            if (_motor != null) SwingApartment.TickFlatBuild(transform, _motor.transform.position);
            if (Time.time < _next) return;
            _next = Time.time + 0.1f;
            var cam = Camera.main;
            Vector3 camPos = cam != null ? cam.transform.position : transform.position;
            Vector3 camExt = camPos * U;
            bool haveSight = _lights != null && _lights.SightLive;
            // Stale sight data changes nothing this frame; setting _next to 0 makes the next frame
            // try again.
            if (haveSight && _lights.SightStale) { _next = 0f; return; }
            bool inside = SwingApartment.IsInsideTower(camExt.x, camExt.y, camExt.z);
            for (int gi = 0; gi < _groups.Count; gi++)
            {
                Group g = _groups[gi];
                bool show;
                if (haveSight)
                {
                    // When sight is lost, every group is shown.
                    show = _lights.SightLost;
                    if (!show) foreach (int r in g.rooms) if (_lights.RoomInSight(r)) { show = true; break; }
                }
                else show = !inside && (g.middle - camPos).sqrMagnitude < LookInFromM * LookInFromM;
                // Renderers are touched only when a group's state actually changes.
                if (show == g.shown) continue;
                g.shown = show;
                var d = g.drawn;
                for (int i = 0; i < d.Count; i++)
                    if (d[i] != null) d[i].forceRenderingOff = !show;
            }
        }

        private sealed class Group
        {
            public HashSet<int> rooms;
            public Vector3 middle;
            public List<Renderer> drawn;
            /// <summary>
            /// Starts true, so the first pass that hides a group really does switch its renderers
            /// off.
            /// </summary>
            public bool shown = true;
        }
    }
}
