using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The signal in the dam's chamber: the case is pulled against the core and sticks there, its
    /// lid is thrown back, the crystal rises out of it along SwingDam.JewelPath to its seat in the
    /// core, and the signal fires. At the end the case is left as the signal leaves it.
    /// </summary>
    public sealed class SwingStoryDamSignal : MonoBehaviour
    {
        const float CaseSeconds = 2.5f;     // chosen: the case slides to the core
        const float LidSeconds = 1f;        // chosen: the lid is thrown back
        const float RiseSeconds = 3.5f;     // chosen: the crystal climbs its path to the seat
        const float FireSeconds = 3f;       // chosen: the signal, with the crystal seated

        static SwingStoryDamSignal _it;
        bool _again;
        float _t;
        Transform _crystal;
        readonly List<float> _along = new List<float>(6);

        /// <summary>The signal is running.</summary>
        public static bool Playing => _it != null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        /// <summary>
        /// Starts the signal; false when the dam isn't there to play it in. Watched
        /// <paramref name="again"/>, the case is not settled at the end.
        /// </summary>
        public static bool Play(bool again)
        {
            Strike();
            if (!SwingDam.Built || SwingDam.JewelPath.Count < 2) return false;
            var go = new GameObject("~SwingStoryDamSignal") { hideFlags = HideFlags.HideAndDontSave };
            _it = go.AddComponent<SwingStoryDamSignal>();
            _it._again = again;
            _it.Begin();
            return true;
        }

        /// <summary>The signal stops where it is, and its crystal goes.</summary>
        public static void Strike()
        {
            if (_it == null) return;
            Destroy(_it.gameObject);
            _it = null;
        }

        /// <summary>The case as the signal leaves it: stuck against the core, tilted, its lid thrown back, not to be taken up.</summary>
        public static void SettleCase()
        {
            SwingCase c = SwingCase.It;
            if (c == null || !SwingDam.Built) return;
            Pose p = SwingDam.CaseStuck;
            c.Free(p.position, p.rotation.eulerAngles.y);
            c.transform.rotation = p.rotation;
            c.Open(1f);
            c.Let(false);
        }

        void Begin()
        {
            Pose stuck = SwingDam.CaseStuck;
            SwingCase c = SwingCase.It;
            if (c != null)
            {
                c.Let(false);
                float speed = Mathf.Max(0.5f, Vector3.Distance(c.Feet, stuck.position) / CaseSeconds);
                c.Lead(new List<Vector3> { stuck.position }, new List<float> { stuck.rotation.eulerAngles.y }, speed, null);
            }
            List<Vector3> path = SwingDam.JewelPath;
            _along.Clear();
            _along.Add(0f);
            for (int i = 1; i < path.Count; i++) _along.Add(_along[i - 1] + Vector3.Distance(path[i - 1], path[i]));
            var gem = GameObject.CreatePrimitive(PrimitiveType.Cube);
            gem.name = "crystal";
            Destroy(gem.GetComponent<Collider>());
            gem.transform.localScale = Vector3.one * 0.25f;
            gem.GetComponent<Renderer>().material.color = new Color(0.55f, 1f, 0.75f);
            gem.GetComponent<Renderer>().enabled = false;
            _crystal = gem.transform;
            _crystal.position = path[0];
            Debug.Log("[SWING] the signal · the case is pulled to the core");
        }

        // The point at distance d along the crystal's path.
        Vector3 Along(float d)
        {
            List<Vector3> path = SwingDam.JewelPath;
            for (int i = 1; i < path.Count && i < _along.Count; i++)
            {
                if (d > _along[i]) continue;
                float seg = _along[i] - _along[i - 1];
                return seg > 1e-4f ? Vector3.Lerp(path[i - 1], path[i], (d - _along[i - 1]) / seg) : path[i];
            }
            return path[path.Count - 1];
        }

        void Update()
        {
            if (!SwingDam.Built || SwingDam.JewelPath.Count < 2) { Strike(); return; }
            float was = _t;
            _t += Time.deltaTime;
            SwingCase c = SwingCase.It;
            if (c != null) c.Open((_t - CaseSeconds) / LidSeconds);
            float rise = CaseSeconds + LidSeconds;
            if (_crystal != null && _t >= rise)
            {
                _crystal.GetComponent<Renderer>().enabled = true;
                float k = Mathf.Clamp01((_t - rise) / RiseSeconds);
                _crystal.position = Along(k * _along[_along.Count - 1]);
            }
            if (was < rise + RiseSeconds && _t >= rise + RiseSeconds) Debug.Log("[SWING] the signal · the crystal is seated: the signal fires");
            if (_t < rise + RiseSeconds + FireSeconds) return;
            if (!_again) SettleCase();
            Debug.Log("[SWING] the signal · over");
            Strike();
        }

        void OnDestroy()
        {
            if (_crystal != null) Destroy(_crystal.gameObject);
            if (_it == this) _it = null;
        }
    }
}
