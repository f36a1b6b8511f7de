using Swing.Net;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Tactic callouts, spoken: each shout from SwingTactics plays a matching sample at the speaker's
    /// position. Crooks skip some suppress calls; civilians only gasp or shout part of the time.
    public static class SwingVoices
    {
        [RuntimeInitializeOnLoadMethod]
        private static void Hook()
        {
            // Removing before adding keeps one subscription if the hook runs again, so each shout
            // plays once.
            SwingTactics.Shout -= OnShout;
            SwingTactics.Shout += OnShout;
        }

        private static void OnShout(Vector3 at, string speaker, string line, bool woman)
        {
            if (speaker == "crook")
            {
                // Crooks voice a suppress call about 35% of the time; every other crook line
                // always plays.
                if (line == "suppress" && Random.value > 0.35f) return;
                SwingSfx.CrookShout(at);
                return;
            }

            if (speaker == "cop") { SwingSfx.CopShout(at); return; }
            if (line == "watch")
            {
                if (Random.value < 0.4f) SwingSfx.CivGasp(at);
                return;
            }

            // A car warning always plays; any other civilian line plays about 60% of the time.
            if (line == "car" || Random.value < 0.6f) SwingSfx.CivShout(at);
        }
    }
}
