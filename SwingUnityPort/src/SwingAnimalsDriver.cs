/*
 * Advances SwingAnimals once per frame in LateUpdate, after lower-order scripts.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(260)]
    public sealed class SwingAnimalsDriver : MonoBehaviour
    {
        private void LateUpdate()
        {
            // A 0.5 s frame passes only 0.1 s.
            SwingAnimals.Frame(Mathf.Min(Time.deltaTime, 0.1f));
        }
    }
}
