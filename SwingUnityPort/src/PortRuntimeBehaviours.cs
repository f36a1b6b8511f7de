/*
 * Calls SwingMuscles.Frame once per frame from LateUpdate, and declares two empty components.
 */
namespace Swing.UnityPort
{
    /// <summary>
    /// Order 270 runs this LateUpdate after components with lower execution-order values.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(270)]
    public sealed class SwingMusclesDriver : UnityEngine.MonoBehaviour
    {
        private void LateUpdate() => SwingMuscles.Frame();
    }

    public sealed class SwingNoCrawl : UnityEngine.MonoBehaviour { }

    public sealed class SwingNoVault : UnityEngine.MonoBehaviour { }
}
