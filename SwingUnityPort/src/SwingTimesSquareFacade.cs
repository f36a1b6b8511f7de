using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Marks a facade of the Times Square block. SwingTimeOfDay gives renderers carrying it the
    /// brighter copies of the facade materials, so their windows and signs glow harder at night.
    /// </summary>
    public sealed class SwingTimesSquareFacade : MonoBehaviour
    {
    }
}
