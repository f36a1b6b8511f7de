using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Puts the player somewhere else at once: on a spot, or on the ground at a map point. Refused
    /// (with the reason) while he is down, driving, seated or in a film.
    /// </summary>
    public static class SwingFastTravel
    {
        const float U = 6.76f;

        /// <summary>Why he can't be moved now, or "" when he can.</summary>
        public static string Blocked(SwingPlayerMotor motor)
        {
            if (motor == null) return "no player";
            if (SwingPlayerDamage.Dead) return "down";
            if (SwingDriver.Active) return "in a car";
            if (motor.Seated) return "in a seat";
            if (SwingCutscene.Playing) return "in a scene";
            return "";
        }

        /// <summary>Puts his feet on spot (metres), stopped.</summary>
        public static bool ToSpot(SwingPlayerMotor motor, Vector3 spot, out string why)
        {
            why = Blocked(motor);
            if (why.Length > 0) return false;
            var rb = motor.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = spot;
                rb.linearVelocity = Vector3.zero;
            }
            motor.transform.position = spot;
            Debug.Log("[SWING] fast travel · to " + spot.ToString("F1"));
            return true;
        }

        /// <summary>Puts him on the ground at x, z in world units (metres × U).</summary>
        public static bool To(SwingPlayerMotor motor, float x, float z, out string why)
        {
            why = Blocked(motor);
            if (why.Length > 0) return false;
            var top = new Vector3(x / U, 2000f, z / U);
            float y = Physics.Raycast(top, Vector3.down, out RaycastHit hit, 4000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                ? hit.point.y
                : SwingCityBoxes.GroundHeightAt(x, z, 1e6f) / U;
            return ToSpot(motor, new Vector3(x / U, y + 0.1f, z / U), out why);
        }
    }
}
