using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Where each player of a network room starts and comes back to: his own spot at the flat, one
    /// place round the home mark per seat in the room (seat by where his id stands in the roster),
    /// so two players never land on one another. Out of a room it is the flat's own mark.
    /// </summary>
    public static class SwingRoomStart
    {
        const float U = 6.76f, Apart = 2.2f;

        static int _id = -1, _seat;
        static bool _placed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _id = -1; _seat = 0; _placed = false; }

        /// <summary>He is in a room and has his flat's spot.</summary>
        public static bool HasFlat => _id >= 0 && SwingApartment.Ready;

        /// <summary>His home spot, in metres.</summary>
        public static Vector3 HomeWorld
        {
            get
            {
                Vector3 home = SwingApartment.SpawnSource / U;
                if (_id < 0 || _seat == 0) return home;
                float a = _seat * 2.39996f;         // seats go round the mark by the golden angle
                return home + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * Apart * Mathf.Sqrt(_seat);
            }
        }
        /// <summary>He faces the flat's mark from his spot.</summary>
        public static float HomeYaw
        {
            get
            {
                Vector3 d = SwingApartment.SpawnSource / U - HomeWorld;
                return d.sqrMagnitude > 1e-4f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : 0f;
            }
        }

        /// <summary>He joined a room with this id: his spot is his until the roster says which seat he has.</summary>
        public static void Begin(int id)
        {
            _id = id;
            _seat = 0;
            _placed = false;
            Debug.Log("[SWING] room start · id " + id);
        }

        /// <summary>The room's players now: his seat follows his place among them, and he is put at his spot the first time.</summary>
        public static void PlayersNow(IReadOnlyList<int> roster)
        {
            if (_id < 0 || roster == null) return;
            int seat = 0;
            for (int i = 0; i < roster.Count; i++) if (roster[i] == _id) { seat = i; break; }
            _seat = seat;
            if (_placed || !SwingApartment.Ready) return;
            var m = Object.FindAnyObjectByType<SwingPlayerMotor>();
            if (m == null) return;
            _placed = true;
            var rb = m.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = HomeWorld; rb.linearVelocity = Vector3.zero; }
            m.transform.position = HomeWorld;
            m.FaceYaw(HomeYaw);
            Debug.Log("[SWING] room start · seat " + seat + " of " + roster.Count + ", his spot at " + HomeWorld.ToString("0.0"));
        }

        /// <summary>The room is left.</summary>
        public static void End()
        {
            _id = -1;
            _seat = 0;
            _placed = false;
        }
    }
}
