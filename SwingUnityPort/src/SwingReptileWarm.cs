/*
 * Creates one persistent object after the first scene loads and waits four unscaled seconds. After
 * that, each frame it warms at most one unready reptile kind, then one unready snake look, and
 * switches itself off once all of them report ready.
 */
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// One-shot builder that spreads the heavier reptile assemblies over a few frames.
    /// It only drives the existing `Ready`/`Warm` pair.
    public sealed class SwingReptileWarm : MonoBehaviour
    {
        static readonly SwingReptileRig.Kind[] Order = {
            SwingReptileRig.Kind.Crocodile, SwingReptileRig.Kind.Monitor,
            SwingReptileRig.Kind.Iguana, SwingReptileRig.Kind.Dragon
        };

        static readonly SwingSnake.Look[] Snakes = {
            SwingSnake.Look.Python, SwingSnake.Look.Diamondback, SwingSnake.Look.Mamba
        };

        /// <summary>
        /// Guards against a second instance; Fresh clears it so Boot can create one again when
        /// statics persist between play sessions.
        /// </summary>
        static SwingReptileWarm _it;
        float _from;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingReptileWarm");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingReptileWarm>();
        }

        void Start() => _from = Time.unscaledTime + 4f;

        void Update()
        {
            // Unscaled time lets the delay elapse even while timeScale is zero.
            if (Time.unscaledTime < _from) return;
            // Short per-frame budget.
            long until = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 400L;
            // Frequency/400 ticks is 2.5 ms. Only reptile warming receives this deadline, and each
            // return ends the frame after one item.
            foreach (SwingReptileRig.Kind k in Order)
                if (!SwingReptileBody.Ready(k)) { SwingReptileBody.Warm(k, until); return; }
            foreach (SwingSnake.Look s in Snakes)
                if (!SwingSnake.Ready(s)) { SwingSnake.Warm(s); return; }
            // Reached only once everything is ready, so Update stops.
            enabled = false;
        }
    }
}
