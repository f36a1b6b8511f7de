using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A lair's water lock: a flooded shaft he swims through between the sea and the lair's rooms.
    /// Each lock keeps its own water line, which the swimming reads in place of the sea's, and owns
    /// the Y button while he floats at its hatch.
    /// </summary>
    public sealed class SwingLairLock : MonoBehaviour
    {
        static readonly List<SwingLairLock> _all = new List<SwingLairLock>(2);

        /// <summary>The shaft's size (across, down, along) below its rim at the object's origin.</summary>
        public Vector3 size = new Vector3(3f, 4f, 3f);
        /// <summary>How far below the rim the water stands.</summary>
        public float waterBelow = 0.6f;

        float WaterY => transform.position.y - waterBelow;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _all.Clear(); }

        void OnEnable() { if (!_all.Contains(this)) _all.Add(this); }
        void OnDisable() { _all.Remove(this); }

        bool Within(Vector3 p, float pad)
        {
            var l = transform.InverseTransformPoint(p);
            return Mathf.Abs(l.x) < size.x * 0.5f + pad && Mathf.Abs(l.z) < size.z * 0.5f + pad
                && l.y < 0.5f + pad && l.y > -size.y - 0.6f;
        }

        /// <summary>The water line of the lock <paramref name="p"/> is in, if any.</summary>
        public static bool Face(Vector3 p, out float y)
        {
            y = 0f;
            foreach (var k in _all)
            {
                if (k == null || !k.Within(p, 0f)) continue;
                y = k.WaterY;
                return true;
            }
            return false;
        }

        /// <summary>He floats in a lock, at its hatch: Y is the lock's.</summary>
        public static bool OwnsY
        {
            get
            {
                if (_all.Count == 0) return false;
                var m = FindAnyObjectByType<SwingPlayerMotor>();
                if (m == null) return false;
                foreach (var k in _all)
                    if (k != null && k.Within(m.transform.position, 0.3f) && Mathf.Abs(m.transform.position.y - k.WaterY) < 1.2f) return true;
                return false;
            }
        }
    }
}
