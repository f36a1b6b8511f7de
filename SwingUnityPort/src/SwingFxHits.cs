using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingFxHits : MonoBehaviour
    {
        public ParticleSystem ps;
        public Action<ParticleCollisionEvent> onHit;
        // Checked per event, not only once per collision call.
        public Func<bool> wants;

        private void OnParticleCollision(GameObject other)
        {
            // With no system or handler there is nothing to report.
            if (ps == null || onHit == null) return;
            // Checked before fetching events, so a refusal costs no event copy.
            if (wants != null && !wants()) return;
            // The list is reused across calls to avoid allocating per collision. The call resizes
            // it as needed.
            int n = ps.GetCollisionEvents(other, _ev);
            for (int i = 0; i < n; i++)
            {
                if (wants != null && !wants()) break;
                try { onHit(_ev[i]); }
                catch (Exception e)
                {
                    Debug.LogError("[SWING] effects layer · a mark: " + e.Message);
                    // Drop the handler so it does not fail on every later hit.
                    onHit = null;
                    // Return rather than break: the remaining events in this batch are dropped
                    // too.
                    return;
                }
            }
        }

        private readonly List<ParticleCollisionEvent> _ev =
            new List<ParticleCollisionEvent>(32);
    }
}
