// Stand-in for the Unity engine (not Unity): particle collision events and a simple world-collision pass for particles.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each collision found during a step is added to the system's m_collisionEvents list;
    /// GetCollisionEvents filters that list by GameObject, and SendCollisionMessages sends one
    /// message pair per distinct GameObject that was hit.
    /// </summary>
    public struct ParticleCollisionEvent
    {
        internal Vector3 m_intersection;
        internal Vector3 m_normal;
        internal Vector3 m_velocity;
        internal Component m_collider;

        public Vector3 intersection => m_intersection;
        public Vector3 normal => m_normal;
        public Vector3 velocity => m_velocity;
        public Component colliderComponent => m_collider;
    }

    public static class ParticlePhysicsExtensions
    {
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            foreach (ParticleCollisionEvent e in ps.m_collisionEvents)
            {
                if (e.m_collider != null && e.m_collider.gameObject == go)
                {
                    collisionEvents.Add(e);
                }
            }
            return collisionEvents.Count;
        }
    }

    public partial class ParticleSystem
    {
        internal readonly List<ParticleCollisionEvent> m_collisionEvents = new List<ParticleCollisionEvent>();

        // Moves one particle from its old position against the world colliders; returns false when it dies on contact.
        private bool CollideParticle(ref Particle p, Vector3 from, CollisionModule c, bool world)
        {
            Vector3 a = world ? from : transform.TransformPoint(from);
            Vector3 b = world ? p.position : transform.TransformPoint(p.position);
            Vector3 step = b - a;
            float length = step.magnitude;
            // One ray from the old position to the new one stands for the particle, so particle
            // size and radiusScale play no part here, unlike Unity, which collides particles as
            // spheres.
            if (length < 1e-6f || !Physics.Raycast(a, step / length, out RaycastHit hit, length, c.collidesWith.value))
            {
                return true;
            }
            float t = Mathf.Clamp01(1f - p.remainingLifetime / Mathf.Max(0.0001f, p.startLifetime));
            float lerp = (p.randomSeed % 1000u) / 1000f;
            Vector3 worldVelocity = world ? p.velocity : transform.TransformDirection(p.velocity);
            m_collisionEvents.Add(new ParticleCollisionEvent { m_intersection = hit.point, m_normal = hit.normal, m_velocity = worldVelocity, m_collider = hit.collider });
            Vector3 bounced = Vector3.Reflect(worldVelocity, hit.normal);
            Vector3 along = bounced - hit.normal * Vector3.Dot(bounced, hit.normal);
            Vector3 away = hit.normal * Vector3.Dot(bounced, hit.normal) * c.bounce.Evaluate(t, lerp);
            bounced = (along + away) * (1f - c.dampen.Evaluate(t, lerp));
            Vector3 rest = hit.point + hit.normal * 0.001f;
            p.velocity = world ? bounced : transform.InverseTransformDirection(bounced);
            p.position = world ? rest : transform.InverseTransformPoint(rest);
            p.remainingLifetime -= p.startLifetime * c.lifetimeLoss.Evaluate(t, lerp);
            return p.remainingLifetime > 0f;
        }

        // Sends OnParticleCollision to this system and to each collider hit during the last step.
        private void SendCollisionMessages()
        {
            var seen = new List<GameObject>();
            foreach (ParticleCollisionEvent e in m_collisionEvents)
            {
                GameObject other = e.m_collider != null ? e.m_collider.gameObject : null;
                if (other != null && !seen.Contains(other))
                {
                    seen.Add(other);
                }
            }
            foreach (GameObject other in seen)
            {
                MonoBehaviour.StandInSend(gameObject, "OnParticleCollision", other);
                MonoBehaviour.StandInSend(other, "OnParticleCollision", gameObject);
            }
        }
    }
}
