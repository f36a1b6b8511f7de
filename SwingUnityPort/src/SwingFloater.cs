using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Marks a loose body that floats free (weightless cargo): rounds that strike one push it like
    /// a prop.
    /// </summary>
    public sealed class SwingFloater : MonoBehaviour
    {
    }
}
