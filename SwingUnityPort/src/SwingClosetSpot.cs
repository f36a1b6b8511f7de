using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The apartment's closet spot: while he stands at it (the studio's own reach, 2.2 m across the
    /// floor and 1.5 m in height), Y is the closet's and the flight controls leave it alone.
    /// </summary>
    public static class SwingClosetSpot
    {
        static SwingPlayerMotor _motor;

        public static bool OwnsY
        {
            get
            {
                if (!SwingApartment.HasClosetSpot) return false;
                if (_motor == null) _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor == null) return false;
                Vector3 d = SwingApartment.ClosetSpotWorld - _motor.transform.position;
                float up = d.y;
                d.y = 0f;
                return d.magnitude < 2.2f && Mathf.Abs(up) < 1.5f;
            }
        }
    }
}
