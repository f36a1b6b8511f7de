using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A seated driver hit through the glass slumps: his head and what hangs under it fall forward
    /// and away from the shot over half a second, and stay there while he rides in the car.
    /// </summary>
    public sealed class SwingSlump : MonoBehaviour
    {
        const float Fall = 0.5f;        // seconds to slump, chosen
        const float Forward = 55f;      // degrees forward, chosen
        const float Aside = 25f;        // degrees away from the shot, chosen

        SwingTraffic.Car _car;
        Quaternion _from, _to;
        float _t;

        /// <summary>Slumps the head; dead holds the pose for good, otherwise he comes back up.</summary>
        public static void Begin(Transform head, SwingTraffic.Car car, bool dead, Vector3 dir)
        {
            if (head == null) return;
            var s = head.GetComponent<SwingSlump>();
            if (s == null) s = head.gameObject.AddComponent<SwingSlump>();
            s._car = car;
            s._t = 0f;
            s._from = head.localRotation;
            // The shot's side in the head's parent frame: he falls with it.
            Transform p = head.parent;
            Vector3 local = p != null ? p.InverseTransformDirection(dir) : dir;
            float side = Mathf.Sign(local.x == 0f ? 1f : local.x);
            s._to = s._from * Quaternion.Euler(Forward, 0f, -side * Aside);
            s.enabled = true;
            s._back = !dead;
        }

        bool _back;

        void Update()
        {
            if (_car != null && _car.root == null) { Destroy(this); return; }
            _t += Time.deltaTime;
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / Fall));
            // A living driver comes back up after three seconds, over the same half second.
            if (_back && _t > 3f) k = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_t - 3f) / Fall));
            transform.localRotation = Quaternion.Slerp(_from, _to, k);
            if (_back && _t > 3f + Fall) Destroy(this);
        }
    }
}
