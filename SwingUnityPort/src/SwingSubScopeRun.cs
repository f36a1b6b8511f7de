/*
 * Creates one persistent object after the first scene loads, and forwards Update, LateUpdate and
 * repaint-only OnGUI to the sub's static scope methods.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Ticks and draws the sub's scope from a persistent object of its own.
    /// </summary>
    [DefaultExecutionOrder(985)]
    public sealed class SwingSubScopeRun : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var go = new GameObject("~SwingSubScope");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingSubScopeRun>();
        }

        /// <summary>
        /// Disabling GUI layout skips the layout event pass that OnGUI would otherwise receive.
        /// </summary>
        void Awake() => useGUILayout = false;

        void Update()
        {
            SwingSub.ScopeUpdate();
        }

        void LateUpdate() => SwingSub.ScopeLate();

        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.depth = 10;
            SwingSub.ScopeGui();
        }
    }
}
