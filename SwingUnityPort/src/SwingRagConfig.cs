namespace Swing.UnityPort
{
    /// <summary>
    /// The ragdoll dials: strike forces handed to a body as it is knocked down, the lift they add,
    /// the joint and body limits the ragdoll brain keeps, and which of its poses drive muscles.
    /// The settings menu reads and writes them while the game runs.
    /// </summary>
    public static class SwingRagConfig
    {
        /// <summary>Push of a punch, a kick and a web strike (model units per second).</summary>
        public static float PunchForce = 92f;
        public static float KickForce = 118f;
        public static float WebForce = 112f;
        /// <summary>Upward lift given to a body launched by a strike or a web pull.</summary>
        public static float Up = 32f;

        /// <summary>Knees and elbows keep to MaxBend, and bend the wrong way by no more than MaxHyper (degrees).</summary>
        public static bool JointAngleLimits = true;
        public static float KneeElbowMaxBend = 150f;
        public static float KneeElbowMaxHyper = 8f;
        /// <summary>Limbs are kept from passing through the torso and each other.</summary>
        public static bool BodyLimits = true;

        /// <summary>Which brain modes drive the joint motors, and how hard.</summary>
        public static bool MotorBalance = true;
        public static bool MotorBrace = true;
        public static bool MotorWrithe = true;
        public static float MotorStrength = 1f;
    }
}
