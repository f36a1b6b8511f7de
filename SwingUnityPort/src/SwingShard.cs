using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// One hanging glass shard. When something first hits it (relative speed above about
    /// 1.4 m/s) it plays its tinkle once.
    /// </summary>
    public sealed class SwingShard : MonoBehaviour
    {
        bool _rang;

        /// <summary>The mesh this shard made (if any) - destroyed with it.</summary>
        internal Mesh owned;

        /// <summary>Time at which the shard is let go.</summary>
        internal float releaseAt;
        internal Vector3 vel;
        internal Vector3 spin;

        void Start()
        {
            SwingReplay.Adopt(gameObject);
        }

        /// <summary>
        /// Waits until `releaseAt`, then lets the rigidbody fall with the stored velocity and spin
        /// and stops updating.
        /// </summary>
        void Update()
        {
            if (Time.time < releaseAt) return;
            Rigidbody rb = GetComponent<Rigidbody>();
            // Without a Rigidbody the shard never falls, yet still stops updating.
            if (rb != null) { rb.isKinematic = false; rb.linearVelocity = vel; rb.angularVelocity = spin; }
            // Disabling stops Update; nothing shown here turns it back on after Again.
            enabled = false;
        }

        void OnCollisionEnter(Collision c)
        {
            // Comparing squared speed against 1.4 * 1.4 (1.96) avoids a square root; a hit at
            // exactly 1.4 m/s counts.
            if (_rang || c.relativeVelocity.sqrMagnitude < 1.4f * 1.4f) return;
            // Set before playing so later contacts stay silent until Again clears it.
            _rang = true;
            SwingSfx.GlassTinkle(transform.position);
        }

        void OnDestroy()
        {
            if (owned != null) Destroy(owned);
        }

        List<Collider> _ignoring;
        /// <summary>
        /// The list is made on first use, sized for two colliders.
        /// </summary>
        internal void Ignoring(Collider c) { (_ignoring ?? (_ignoring = new List<Collider>(2))).Add(c); }

        /// <summary>The scene put back down (re-entry, death, a rerun) - the shard hangs again and
        /// its mesh goes.</summary>
        internal void Again()
        {
            _rang = false;
            // Nulled after destroying so OnDestroy does not destroy the same mesh twice.
            if (owned != null) { Destroy(owned); owned = null; }
            // Collisions that were switched off for this shard are switched back on.
            if (_ignoring != null && _ignoring.Count > 0)
            {
                BoxCollider mine = GetComponent<BoxCollider>();
                for (int i = 0; i < _ignoring.Count; i++)
                    if (_ignoring[i] != null && mine != null) Physics.IgnoreCollision(mine, _ignoring[i], false);
                _ignoring.Clear();
            }
        }
    }

    /// <summary>Wakes the hanging shards once every frame.</summary>
    internal sealed class SwingShardWaker : MonoBehaviour
    {
        void Update() { SwingGlassShards.WakeHanging(); }
    }
}
