using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A hand grenade the player can hold, arm and throw.  Arming starts the
    /// fuse and flings the lever off; when the fuse runs out it detonates as
    /// the player's own round.  Put away unthrown, it simply leaves, ghosted
    /// for replay.
    /// </summary>
    public sealed class SwingGrenade : MonoBehaviour
    {
        const float U = 6.76f;
        public const float Fuse = 2.5f;
        public const float Radius = 0.045f;
        public const float BlastRadius = 9f;

        static PhysicsMaterial _bounce;   // low bounciness: sits, not boings

        public bool Armed { get { return _armed; } }
        /// <summary>
        /// Before arming this reports the full fuse. After arming it never goes below zero.
        /// </summary>
        public float FuseLeft { get { return _armed ? Mathf.Max(0f, _fuse) : Fuse; } }
        public bool Gone { get { return _gone; } }

        Rigidbody _rb;
        bool _gone, _armed, _touching;

        public static SwingGrenade Make()
        {
            GameObject go = new GameObject("Grenade");
            // Child parts are put on the same layer in Part, so the whole grenade is skipped by
            // raycasts.
            go.layer = 2;                     // IgnoreRaycast: props stay pierceable
            SwingGrenade g = go.AddComponent<SwingGrenade>();
            Material red = SwingBystanders.CivMaterial(0x3B4230, 0.6f);   // olive body
            Material metal = SwingBystanders.CivMaterial(0x8C8C88, 0.3f);
            // Ovoid body (taller than wide), with a metal cap and a thin lever
            // at the top.
            Part(go.transform, "Body", SwingPrimitives.Sphere, red,
                 new Vector3(0, 0f, 0), new Vector3(0.062f, 0.080f, 0.062f));
            Part(go.transform, "Cap", SwingPrimitives.Cylinder, metal,
                 new Vector3(0, 0.045f, 0), new Vector3(0.026f, 0.012f, 0.026f));
            Part(go.transform, "Lever", SwingPrimitives.Cube, metal,
                 new Vector3(0.018f, 0.020f, 0), new Vector3(0.008f, 0.060f, 0.016f));
            SwingReplay.Adopt(go);
            return g;
        }

        static void Part(Transform parent, string name, Mesh mesh, Material mat,
                         Vector3 at, Vector3 size)
        {
            GameObject go = new GameObject(name);
            go.layer = 2;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>Held in hand: follows the given pose until thrown.</summary>
        public void Hold(Vector3 at, Quaternion rot)
        {
            // Once thrown, the Rigidbody owns the pose, and held poses are ignored.
            if (_rb != null) return;
            transform.SetPositionAndRotation(at, rot);
        }

        /// <summary>Put away unthrown: it just leaves, ghosted for replay.</summary>
        public void PutAway()
        {
            if (_gone) return;
            _gone = true;
            SwingReplay.Ghost(gameObject);
            Destroy(gameObject);
        }

        /// <summary>Pulls the pin: starts the fuse and flings the lever off as
        /// a short-lived physics prop that ignores his own colliders.</summary>
        public void Arm(Collider[] his)
        {
            if (_armed || _gone) return;
            _armed = true;
            _fuse = Fuse;
            Transform lever = transform.Find("Lever");
            if (lever != null)
            {
                // The lever flies off to the side and upward, tumbling.
                Vector3 up = transform.up, left = transform.right;
                // World position is kept, so the lever starts exactly where it sat on the grenade.
                lever.SetParent(null, true);
                BoxCollider lc = lever.gameObject.AddComponent<BoxCollider>();
                // Keeps the lever from striking the thrower's own colliders as it leaves.
                if (his != null) for (int i = 0; i < his.Length; i++)
                    if (his[i] != null && his[i].enabled) Physics.IgnoreCollision(lc, his[i]);
                Rigidbody lr = lever.gameObject.AddComponent<Rigidbody>();
                lr.mass = 0.02f;
                lr.linearDamping = 0.4f;
                lr.angularDamping = 0.2f;
                lr.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                lr.linearVelocity = left * 2.6f + up * 1.8f + Random.insideUnitSphere * 0.4f;
                lr.angularVelocity = Random.onUnitSphere * 38f;
                SwingReplay.Adopt(lever.gameObject);   // recorded for replay
                lever.gameObject.AddComponent<Spent>(); // then it goes after a while
            }
            SwingSfx.Scene("grenade_lever", transform.position, 0.75f, 3f, 22000f);
        }

        /// <summary>Lets go with the given velocity, arming it first if the pin
        /// was not pulled yet, with topspin so it rolls.</summary>
        public void Throw(Vector3 velocity, Collider[] his)
        {
            // A second throw, or a throw after it is gone, does nothing.
            if (_rb != null || _gone) return;
            // Arming before the collider exists means the lever's collider is set up first.
            if (!_armed) Arm(his);
            SphereCollider col = gameObject.AddComponent<SphereCollider>();
            col.radius = Radius;
            // The material is built once and shared by every grenade. The Minimum combine keeps
            // the bounce at 0.2 or less whatever surface it hits.
            if (_bounce == null)
                _bounce = new PhysicsMaterial("GrenadeBounce")
                {
                    bounciness = 0.2f,
                    dynamicFriction = 0.7f,
                    staticFriction = 0.8f,
                    bounceCombine = PhysicsMaterialCombine.Minimum
                };
            col.sharedMaterial = _bounce;
            // Only enabled colliders are ignored. Disabled ones passed in are skipped.
            if (his != null) for (int i = 0; i < his.Length; i++)
                if (his[i] != null && his[i].enabled) Physics.IgnoreCollision(col, his[i]);
            _rb = gameObject.AddComponent<Rigidbody>();
            _rb.mass = 0.4f;
            _rb.linearDamping = 0f;
            _rb.angularDamping = 0.6f;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _rb.linearVelocity = velocity;
            // Topspin about the horizontal axis normal to the throw (right-hand
            // rule about Cross(up,v)), so it rolls onward after landing.
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            // Thrown straight up or down, there is no horizontal direction to roll along, so the
            // grenade's own right axis is used.
            Vector3 roll = flat.sqrMagnitude > 1e-4f
                ? Vector3.Cross(Vector3.up, flat.normalized) : transform.right;
            // Random jitter of up to Fuse (2.5) rad/s is added on top of the 14 rad/s topspin.
            _rb.angularVelocity = roll * 14f + Random.insideUnitSphere * Fuse;
            SwingReplay.Touch(transform);
        }

        void OnCollisionEnter(Collision c)
        {
            if (_rb == null) return;
            // On impact it keeps part of its horizontal speed and half its spin.
            Vector3 v = _rb.linearVelocity;
            // LandKeep and RollStop are public statics, so they are clamped where they are used.
            float k = Mathf.Clamp01(LandKeep);
            _rb.linearVelocity = new Vector3(v.x * k, v.y, v.z * k);
            _rb.angularVelocity *= 0.5f;
            _touching = true;
        }

        void OnCollisionStay(Collision c)
        {
            _touching = true;   // resting or rolling against something
        }

        /// <summary>Rolling friction while in contact, and a floor clamp to
        /// the city's ground height under it.</summary>
        void FixedUpdate()
        {
            if (_rb == null) return;
            if (_touching)
            {
                // The flag is cleared every physics step and set again only by collision callbacks
                // or the floor clamp, so rolling friction applies only while contact continues.
                _touching = false;
                Vector3 v = _rb.linearVelocity;     // horizontal speed decays out
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                float speed = flat.magnitude;
                float loss = Mathf.Max(0f, RollStop) * Time.fixedDeltaTime;
                // This is a linear decay, not a proportional one. At speed 3, RollStop 9 and a
                // 0.02 s step, the loss is 0.18 and the speed drops to 2.82. Once the speed is
                // below one step's loss it snaps to zero, so it never reverses direction.
                flat = speed > loss ? flat * ((speed - loss) / speed) : Vector3.zero;
                _rb.linearVelocity = new Vector3(flat.x, v.y, flat.z);
                _rb.angularVelocity *= Mathf.Clamp01(1f - 6f * Time.fixedDeltaTime);
            }
            // Stop it at whatever ground the city geometry says is under it.
            Vector3 p = _rb.position;
            // Positions are scaled by U into city units and divided back. The query starts half a
            // unit above the centre so ground just under the grenade is found. Adding Radius makes
            // the sphere's bottom rest on the ground. For example, p.y = 1 queries at 1.5 × 6.76 =
            // 10.14.
            float g = SwingCityBoxes.GroundHeightAt(
                p.x * U, p.z * U, (p.y + 0.5f) * U) / U + Radius;
            if (p.y < g)
            {
                Vector3 v = _rb.linearVelocity;
                _rb.position = new Vector3(p.x, g, p.z);
                // Same soft landing as a bounce.
                float k = Mathf.Clamp01(LandKeep);
                _rb.linearVelocity = new Vector3(v.x * k,
                    v.y < 0f ? -v.y * 0.2f : v.y, v.z * k);
                _touching = true;
            }
        }

        float _fuse = -1f;

        void Update()
        {
            // A negative _fuse means it was never armed. The fuse is frozen while a replay plays
            // back.
            if (_fuse < 0f || _gone || SwingReplay.Replaying) return;  // unarmed or replaying
            _fuse -= Time.deltaTime;
            if (_fuse > 0f) return;
            GoOff();
        }

        void GoOff()
        {
            // Set first so that Update and PutAway cannot act on it a second time during teardown.
            _gone = true;
            Vector3 origin = transform.position + Vector3.up * 0.1f;
            bool atSea = !SwingOcean.IsLand(origin.x * U, origin.z * U) && origin.y < 2f;
            // The blast counts as his own round while it goes off.
            bool was = SwingCabCrew.HisRound;
            // Restored in finally, so a throw from Detonate cannot leave HisRound stuck on.
            SwingCabCrew.HisRound = true;
            try { SwingAircraft.Detonate(origin, BlastRadius, atSea, "car_explode"); }
            finally { SwingCabCrew.HisRound = was; }
            Debug.Log("[SWING] carry · his grenade went off at " + origin);
            SwingReplay.Ghost(gameObject);  // recorded for replay either way
            Destroy(gameObject);
        }

        /// <summary>Share of horizontal velocity kept on a landing or bounce.</summary>
        public static float LandKeep = 0.55f;

        /// <summary>Rolling stop rate (speed per second) while in contact.</summary>
        public static float RollStop = 9f;

        sealed class Spent : MonoBehaviour
        {
            float _t;
            // Removes the spent lever six seconds after it flew off.
            void Update()
            {
                _t += Time.deltaTime;
                // The lever is removed once more than six seconds have passed since it was spent.
                if (_t > 6f)
                {
                    SwingReplay.Ghost(gameObject);
                    Destroy(gameObject);
                }
            }
        }
    }
}
