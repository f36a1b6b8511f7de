using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Whether a course run is expected: the course waits at its start or runs, or he is within the
    /// crew's reach of the alley course's start (the 400 m past which the crew is struck).
    /// </summary>
    public static class SwingDropOff
    {
        static SwingPlayerMotor _motor;

        public static bool Expecting
        {
            get
            {
                if (SwingCourseMission.AtStart || SwingCourseMission.Running) return true;
                if (_motor == null) _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                return _motor != null && Vector3.Distance(_motor.transform.position, SwingAlleyCourse.StartPoint) < 400f;
            }
        }
    }
}
