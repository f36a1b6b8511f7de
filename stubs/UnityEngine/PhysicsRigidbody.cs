// Stand-in for the Unity engine (not Unity): Rigidbody, Joint and LayerMask.
using System;

namespace UnityEngine
{
    /// <summary>A simulated body. The stand-in physics pass moves it by its velocity under gravity.</summary>
    public class Rigidbody : Component
    {
        private Vector3 m_Velocity;
        private Vector3 m_AngularVelocity;
        private float m_Mass = 1f;
        private bool m_IsKinematic;
        private bool m_Sleeping;
        internal int sQuietSteps;
        internal bool sHasMove;
        internal Vector3 sMovePos;
        internal bool sHasTurn;
        internal Quaternion sMoveRot;

        public bool useGravity = true;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public bool detectCollisions = true;
        public float maxDepenetrationVelocity = 1e32f;
        public float sleepThreshold = 0.005f;
        public LayerMask excludeLayers;

        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set
            {
                m_Velocity = value;
                if (StandInGeom.Sqr(value) > 0f)
                {
                    m_Sleeping = false;
                }
            }
        }

        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set
            {
                m_AngularVelocity = value;
                if (StandInGeom.Sqr(value) > 0f)
                {
                    m_Sleeping = false;
                }
            }
        }

        public float mass
        {
            get => m_Mass;
            set => m_Mass = Math.Max(1e-7f, value);
        }

        public bool isKinematic
        {
            get => m_IsKinematic;
            set
            {
                m_IsKinematic = value;
                if (value)
                {
                    m_Sleeping = false;
                }
            }
        }

        public Vector3 position
        {
            get => transform.position;
            set
            {
                transform.position = value;
                sHasMove = false;
                StandInPhysicsWorld.MarkBodyMoved(this);
            }
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set
            {
                transform.rotation = value;
                sHasTurn = false;
                StandInPhysicsWorld.MarkBodyMoved(this);
            }
        }

        /// <summary>The centre of the attached colliders' bounds (or the position when there are none).</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                bool any = false;
                Vector3 mn = Vector3.zero;
                Vector3 mx = Vector3.zero;
                Collider[] cols = gameObject.GetComponentsInChildren<Collider>();
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider c = cols[i];
                    if (c == null || c.isTrigger || c.attachedRigidbody != this)
                    {
                        continue;
                    }
                    StandInPhysicsWorld.Sync(c);
                    if (!c.sLive)
                    {
                        continue;
                    }
                    mn = any ? StandInGeom.Min(mn, c.sMin) : c.sMin;
                    mx = any ? StandInGeom.Max(mx, c.sMax) : c.sMax;
                    any = true;
                }
                return any ? (mn + mx) * 0.5f : transform.position;
            }
        }

        /// <summary>Diagonal inertia of a solid box matching the attached colliders' bounds.</summary>
        public Vector3 inertiaTensor
        {
            get
            {
                // Read-only here and rebuilt on each read from the world-space bounds of the
                // attached colliders; Unity's inertiaTensor can also be set, and it is kept in the
                // body's own frame, with inertiaTensorRotation giving its axes.
                Vector3 s = Vector3.one;
                bool any = false;
                Vector3 mn = Vector3.zero;
                Vector3 mx = Vector3.zero;
                Collider[] cols = gameObject.GetComponentsInChildren<Collider>();
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider c = cols[i];
                    if (c == null || c.isTrigger || c.attachedRigidbody != this)
                    {
                        continue;
                    }
                    StandInPhysicsWorld.Sync(c);
                    if (!c.sLive)
                    {
                        continue;
                    }
                    mn = any ? StandInGeom.Min(mn, c.sMin) : c.sMin;
                    mx = any ? StandInGeom.Max(mx, c.sMax) : c.sMax;
                    any = true;
                }
                if (any)
                {
                    s = mx - mn;
                }
                float k = m_Mass / 12f;
                return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
            }
        }

        /// <summary>
        /// Always identity here, whatever the colliders; Unity derives this rotation from the
        /// colliders' shapes unless it is set.
        /// </summary>
        public Quaternion inertiaTensorRotation => Quaternion.identity;

        public void MovePosition(Vector3 position)
        {
            sHasMove = true;
            sMovePos = position;
            m_Sleeping = false;
        }

        public void MoveRotation(Quaternion rot)
        {
            sHasTurn = true;
            sMoveRot = rot;
            m_Sleeping = false;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic)
            {
                return;
            }
            // The velocity changes at once, so linearVelocity read straight after the call already
            // includes the force; Unity gathers forces and applies them during the next physics
            // step.
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force:
                    linearVelocity = m_Velocity + force * (dt / m_Mass);
                    break;
                case ForceMode.Acceleration:
                    linearVelocity = m_Velocity + force * dt;
                    break;
                case ForceMode.Impulse:
                    linearVelocity = m_Velocity + force / m_Mass;
                    break;
                default:
                    linearVelocity = m_Velocity + force;
                    break;
            }
        }

        /// <summary>Adds the force at the centre and a spin from its lever arm (inertia from the collider bounds).</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic)
            {
                return;
            }
            AddForce(force, mode);
            Vector3 torque = Vector3.Cross(position - worldCenterOfMass, force);
            Vector3 inertia = inertiaTensor;
            float scale = mode == ForceMode.Force || mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f;
            if (mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange)
            {
                torque *= m_Mass;
            }
            angularVelocity = m_AngularVelocity + new Vector3(
                torque.x / Math.Max(inertia.x, 1e-6f),
                torque.y / Math.Max(inertia.y, 1e-6f),
                torque.z / Math.Max(inertia.z, 1e-6f)) * scale;
        }

        /// <summary>Push away from a point, falling off linearly to zero at the radius, with an upward lift at the centre.</summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 centre = worldCenterOfMass;
            Vector3 from = explosionPosition - new Vector3(0f, upwardsModifier, 0f);
            Vector3 d = centre - from;
            float dist = StandInGeom.Len(centre - explosionPosition);
            if (explosionRadius > 0f && dist > explosionRadius)
            {
                return;
            }
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = StandInGeom.Sqr(d) > 1e-12f ? StandInGeom.Norm(d) : Vector3.up;
            AddForce(dir * (explosionForce * falloff), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);
        }

        public void Sleep()
        {
            m_Sleeping = true;
            m_Velocity = Vector3.zero;
            m_AngularVelocity = Vector3.zero;
        }

        public void WakeUp()
        {
            m_Sleeping = false;
            sQuietSteps = 0;
        }

        public bool IsSleeping()
        {
            return m_Sleeping;
        }

        internal override void OnStandInAdded()
        {
            StandInPhysicsWorld.AddBody(this);
        }

        internal override void OnStandInRemoved()
        {
            StandInPhysicsWorld.RemoveBody(this);
        }
    }

    /// <summary>Base of the joints; the game only finds and destroys them.</summary>
    public class Joint : Component
    {
    }

    /// <summary>A set of layers as a bit mask, convertible to and from int.</summary>
    public struct LayerMask
    {
        /// <summary>
        /// Only the raw mask and the int conversions exist here; Unity's LayerMask also offers
        /// GetMask, NameToLayer and LayerToName.
        /// </summary>
        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask m;
            m.m_Mask = intVal;
            return m;
        }
    }
}
