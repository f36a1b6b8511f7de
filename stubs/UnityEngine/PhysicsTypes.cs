// Stand-in for the Unity engine (not Unity): physics value types, enums, collision records and materials.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2,
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3,
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2,
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    public enum PhysicsMaterialCombine
    {
        Average = 0,
        Minimum = 2,
        Multiply = 1,
        Maximum = 3,
    }

    [Flags]
    public enum MeshColliderCookingOptions
    {
        None = 0,
        CookForFasterSimulation = 2,
        EnableMeshCleaning = 4,
        WeldColocatedVertices = 8,
        UseFastMidphase = 16,
    }

    /// <summary>Surface settings kept as set; the stand-in solver reads bounciness and friction simply.</summary>
    public class PhysicsMaterial : Object
    {
        public float bounciness;
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
        public PhysicsMaterialCombine frictionCombine;
        public PhysicsMaterialCombine bounceCombine;

        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }
    }

    /// <summary>
    /// Only collider, point, normal, distance, rigidbody and transform exist here; Unity's
    /// RaycastHit also gives triangleIndex, barycentricCoordinate and texture coordinates.
    /// </summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal => m_Normal;
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                if (m_Collider == null)
                {
                    return null;
                }
                Rigidbody rb = m_Collider.attachedRigidbody;
                return rb != null ? rb.transform : m_Collider.transform;
            }
        }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal Collider m_This;
        internal Collider m_Other;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal => m_Normal;
        public Collider thisCollider => m_This;
        public Collider otherCollider => m_Other;
    }

    /// <summary>What OnCollisionEnter/Stay/Exit receive: the other body as seen from the receiver.</summary>
    public class Collision
    {
        /// <summary>
        /// Only collider, rigidbody, relativeVelocity and the contacts exist here; Unity's
        /// Collision also gives gameObject, transform, impulse and GetContacts.
        /// </summary>
        internal Collider m_Collider;
        internal Vector3 m_RelativeVelocity;
        internal ContactPoint[] m_Contacts = Array.Empty<ContactPoint>();

        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public int contactCount => m_Contacts.Length;

        public ContactPoint GetContact(int index)
        {
            return m_Contacts[index];
        }
    }
}
