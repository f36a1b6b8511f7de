using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Where you may perch. Any GameObject may carry SwingSeat. The runtime resolves SitPoint once from
    /// the renderer bounds. It sits on top of the geometry (or AT the transform, if there is none) facing
    /// `Facing`. `Facing` is the transform's world forward, axis-snapped.
    ///
    ///   · `TryFind`/`CanInteract` — within reach, roughly horizontal (±1.2 m), roughly in front of him.
    ///   · Interact → SwingPlayerMotor.SitDown(this).
    ///   · A riding seat (ConfigureRiding) carries its own box, sit point and facing in local space.
    /// </summary>
    public sealed class SwingSeat : MonoBehaviour, ISwingInteractable
    {
        static readonly List<SwingSeat> _all = new List<SwingSeat>();
        static SwingPlayerMotor _motor;

        Vector3 _facingLocal;
        bool _configured;
        bool _resolved;
        Bounds _rideBox;
        Vector3 _rideSit;
        Func<SwingSeat, Renderer> _rideOutline;

        static SwingPlayerMotor Motor => _motor != null ? _motor : _motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();

        public bool CanInteract => isActiveAndEnabled && Motor != null && !Motor.Seated && Motor.Grounded;
        public string InteractVerb => "SIT DOWN";
        public float InteractReach => 1.4f;
        public Transform InteractRoot => transform;

        public Bounds InteractBounds
        {
            get
            {
                if (Rides)
                {
                    return RideBounds();
                }

                Renderer r = GetComponent<Renderer>();
                return r != null ? r.bounds : new Bounds(transform.position, Vector3.one * 0.5f);
            }
        }

        public void InteractRenderers(List<Renderer> into)
        {
            if (Rides)
            {
                Renderer prop = _rideOutline != null ? _rideOutline(this) : null;

                if (prop != null)
                {
                    into.Add(prop);
                }

                // A missing outline adds nothing rather than falling back to this object's
                // renderer.
                return; // a ride's outline is the prop alone
            }

            Renderer r = GetComponent<Renderer>();

            if (r != null)
            {
                into.Add(r);
            }
        }

        public void Interact()
        {
            if (Motor != null)
            {
                Motor.SitDown(this);
            }
        }

        /// <summary>Where he sits: on top of the bounds, moved toward the front face and inset from it.
        /// Without a renderer, a half-metre box at the transform stands in.</summary>
        public Vector3 SitPoint { get; private set; }

        /// <summary>The seat surface's world Y. Equals SitPoint.y.</summary>
        public float SeatTopY { get; private set; }
        public float FacingYaw { get; private set; }
        public Vector3 Facing { get; private set; }
        public static IReadOnlyList<SwingSeat> All => _all;

        void OnEnable()
        {
            _all.Add(this);
            SwingInteract.Register(this);
        }

        void OnDisable()
        {
            _all.Remove(this);
            SwingInteract.Unregister(this);
        }

        /// <summary>
        /// Sets the seat's facing in its parent's local space; Resolve() converts it to world space.
        /// </summary>
        public void Configure(Vector3 facingLocal)
        {
            // Resolving again is forced so the new facing takes effect on the next Resolve.
            _facingLocal = facingLocal;
            _configured = true;
            _resolved = false;
        }

        /// <summary>True once ConfigureRiding gave this seat a box, a sit point, a facing and an outline in
        /// its own local space.</summary>
        public bool Rides { get; private set; }

        public void ConfigureRiding(Bounds localBox, Vector3 sitLocal, Vector3 facingLocal, Func<SwingSeat, Renderer> outline)
        {
            _rideBox = localBox;
            _rideSit = sitLocal;
            _facingLocal = facingLocal;
            _rideOutline = outline;
            Rides = true;
            _configured = true;
            _resolved = false;
            ConfigureAloft();
        }

        // Aloft = the seat hangs under a helicopter (or under a rigidbody that carries one). Only then does
        // the seat get a drop, a way out and a velocity tracker.
        public bool Aloft { get; private set; }

        public float AloftDrop { get; private set; }

        SwingSeatAloft _aloft;
        Vector3 _outLocal;

        // the seat's velocity while aloft; zero otherwise.
        public Vector3 Velocity => _aloft != null ? _aloft.Velocity : Vector3.zero;

        void ConfigureAloft()
        {
            Aloft = InAHelicopter(transform);

            if (! Aloft)
            {
                return;
            }

            // The clamp keeps the drop between 0.35 and 0.8 m whatever the sit height; a sit point
            // at y = -1.0 gives 0.582 m, one at y = 0 clamps to 0.8 m.
            AloftDrop = Mathf.Clamp(_rideSit.y - -1.582f, 0.35f, 0.8f);
            // A sit point more than 0.2 m off the centre line takes its own side as the door; a
            // centred seat steps out to the right of its facing instead.
            _outLocal = Mathf.Abs(_rideSit.x) > 0.2f
                ? new Vector3(Mathf.Sign(_rideSit.x), 0f, 0f)
                : Vector3.Cross(Vector3.up, _facingLocal).normalized;

            // A facing that is zero or straight up leaves the cross product at zero, so the door
            // falls back to local right.
            if (_outLocal.sqrMagnitude < 1e-4f)
            {
                _outLocal = Vector3.right;
            }

            // An existing SwingSeatAloft is reused, so configuring the same seat twice never adds
            // a second tracker.
            if (_aloft == null && ! TryGetComponent(out _aloft))
            {
                _aloft = gameObject.AddComponent<SwingSeatAloft>();
            }
        }

        static bool InAHelicopter(Transform t)
        {
            for (Transform p = t.parent; p != null; p = p.parent)
            {
                // Any of the three helicopter components on an ancestor makes the seat aloft at
                // once.
                if (p.GetComponent<SwingStoryDamChopper>() != null || p.GetComponent<SwingHeliFlight>() != null || p.GetComponent<SwingHeliRig>() != null)
                {
                    return true;
                }

                // the first rigidbody up the chain decides: it counts only if a heli rig hangs beneath it.
                if (p.GetComponent<Rigidbody>() != null)
                {
                    // The search stops at the first rigidbody, so a helicopter further up that
                    // chain is never reached.
                    return p.GetComponentInChildren<SwingHeliRig>(true) != null;
                }
            }

            return false;
        }

        /// <summary>World rotation looking along _facingLocal (forward if unset), turned with the
        /// transform.</summary>
        public Quaternion SitterRotation
        {
            get
            {
                Vector3 fwd = _facingLocal.sqrMagnitude > 1e-6f ? _facingLocal : Vector3.forward;
                // The local facing is turned by the seat's full rotation, so a tilted helicopter
                // tilts the sitter with it.
                return transform.rotation * Quaternion.LookRotation(fwd, Vector3.up);
            }
        }

        /// <summary>
        /// The drop runs along the sitter's own down, not world down, so a banked seat lowers him
        /// along its tilt.
        /// </summary>
        public Vector3 SitterFeet(float drop) => transform.TransformPoint(_rideSit) - SitterRotation * Vector3.up * drop;

        /// <summary>Where he stands off: 1.3 m out from the sit point on the door side, lowered by
        /// AloftDrop.</summary>
        public Vector3 OutPoint => transform.TransformPoint(_rideSit + _outLocal * 1.3f + Vector3.down * AloftDrop);

        /// <summary>Unit horizontal world direction of the door — the way he stands and steps off.</summary>
        public Vector3 OutWay
        {
            get
            {
                Vector3 v = transform.TransformDirection(_outLocal);
                v.y = 0f;
                // A door that points straight up or down after rotation has no horizontal part, so
                // world right stands in.
                return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.right;
            }
        }

        Bounds RideBounds()
        {
            // The local box is turned into a world axis-aligned box that encloses it at any
            // rotation and scale.
            Vector3 c = transform.TransformPoint(_rideBox.center);
            Vector3 e = _rideBox.extents;
            Vector3 ex = transform.TransformVector(new Vector3(e.x, 0f, 0f));
            Vector3 ey = transform.TransformVector(new Vector3(0f, e.y, 0f));
            Vector3 ez = transform.TransformVector(new Vector3(0f, 0f, e.z));
            // Each world extent sums the reach of all three rotated half-axes; a 1 m cube turned
            // 45° about Y gives about 0.707 m on X and Z.
            Vector3 ext = new Vector3(Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));
            return new Bounds(c, ext * 2f);
        }

        /// <summary>
        /// Riding seats resolve on every call, since the carrier moves and the world sit point goes
        /// stale each frame.
        /// </summary>
        void ResolveRiding()
        {
            Vector3 fwd = transform.TransformDirection(_facingLocal);
            fwd.y = 0f;

            if (fwd.sqrMagnitude < 1e-4f)
            {
                fwd = Vector3.forward;
            }
            else
            {
                fwd = fwd.normalized;
            }

            // An airborne prop (a helicopter, whatever it carries) legitimately points its
            // cab anywhere: the axis snap is only for seats on the ground.
            if (!Aloft)
            {
                // Ground seats snap to the nearest world axis; a tie goes to X.
                fwd = Mathf.Abs(fwd.x) >= Mathf.Abs(fwd.z) ? new Vector3(Mathf.Sign(fwd.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(fwd.z));
            }

            Facing = fwd;
            FacingYaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            SitPoint = transform.TransformPoint(_rideSit);
            SeatTopY = SitPoint.y;
        }

        public void Resolve()
        {
            if (Rides)
            {
                ResolveRiding();
                return;
            }

            // Static seats resolve once; moving the object later leaves SitPoint where it was
            // first worked out.
            if (_resolved)
            {
                return;
            }

            _resolved = true;
            Renderer rend = GetComponent<Renderer>();
            Bounds b = rend ? rend.bounds : new Bounds(transform.position, Vector3.one * 0.5f);

            // A configured facing is read in the parent's space; without a parent the transform's
            // own forward is used even if configured.
            Vector3 fwd = (_configured && transform.parent != null)
                ? transform.parent.TransformDirection(_facingLocal)
                : transform.forward;
            fwd.y = 0f;

            if (fwd.sqrMagnitude < 1e-4f)
            {
                fwd = Vector3.forward;
            }
            else
            {
                fwd = fwd.normalized;
            }

            fwd = Mathf.Abs(fwd.x) >= Mathf.Abs(fwd.z) ? new Vector3(Mathf.Sign(fwd.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(fwd.z));

            Facing = fwd;
            FacingYaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            SeatTopY = b.max.y; // the top of the bounds
            // Half the box's depth along the facing axis; since the facing is axis-snapped this is
            // exactly one extent.
            float halfAlong = Mathf.Abs(Vector3.Dot(b.extents, fwd));
            // The inset is 0.28 m at most, or 60% of the half depth on small props; a 1 m deep box
            // puts the sit point 0.22 m in front of centre.
            float inset = Mathf.Min(0.28f, halfAlong * 0.6f);
            SitPoint = new Vector3(b.center.x, b.max.y, b.center.z) + fwd * (halfAlong - inset);
        }

        /// <summary>The nearest seat within reach of the player: horizontally close, no more than 1.2 m
        /// above or below him, and in the direction he's facing — the seat behind him isn't one he can
        /// sit.</summary>
        public static bool TryFind(Vector3 playerPos, Vector3 facing, float maxDist, out SwingSeat seat)
        {
            seat = null;
            float best = float.MaxValue;

            foreach (SwingSeat s in _all)
            {
                if (s == null)
                {
                    continue;
                }

                // Resolve runs for every registered seat during the search, which keeps riding
                // seats current.
                s.Resolve();
                Vector3 d = s.SitPoint - playerPos;
                float dy = d.y;
                d.y = 0f;
                float dist = d.magnitude;

                if (dist > maxDist || dy > 1.2f || dy < -1.2f)
                {
                    continue;
                }

                // Within 0.35 m the direction test is skipped, since a seat almost underfoot has
                // no reliable bearing.
                if (dist > 0.35f && Vector3.Dot(d / dist, facing) < 0.3f)
                {
                    continue;
                }

                if (dist < best)
                {
                    best = dist;
                    seat = s;
                }
            }

            return seat != null;
        }
    }
}
