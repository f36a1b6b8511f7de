using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The combat stance with a long gun, in the body's own frame (x right, y up, z forward, hip
    /// height at 0) and in model units, which the rig scales by 5: where the hands hold the gun,
    /// where the feet plant, the way a carried gun points, and the elbow poles for carrying and
    /// aiming.
    /// </summary>
    public static class SwingGunStance
    {
        /// <summary>The firing hand on the grip: right of the chest line, in front of the hip.</summary>
        public static readonly Vector3 StandRightHand = new Vector3(0.18f, 0.52f, 0.42f);
        /// <summary>The support hand on the fore-end, further out along the barrel.</summary>
        public static readonly Vector3 StandLeftHand = new Vector3(-0.02f, 0.58f, 0.86f);
        /// <summary>The lead foot a little forward, the rear foot back and out: a bladed stance.</summary>
        public static readonly Vector3 StandLeftFoot = new Vector3(-0.26f, 0f, 0.22f);
        public static readonly Vector3 StandRightFoot = new Vector3(0.3f, 0f, -0.24f);
        /// <summary>A carried gun points forward and about 28° down.</summary>
        public static readonly Vector3 CarryDir = new Vector3(0f, -0.47f, 0.88f).normalized;
        /// <summary>Elbow poles: down and back while carrying, out to the side while aiming.</summary>
        public static readonly Vector3 PoleCarryR = new Vector3(0.6f, -0.8f, -0.3f);
        public static readonly Vector3 PoleCarryL = new Vector3(-0.6f, -0.8f, -0.2f);
        public static readonly Vector3 PoleAimR = new Vector3(0.9f, -0.45f, -0.3f);
        public static readonly Vector3 PoleAimL = new Vector3(-0.5f, -0.9f, 0.1f);
    }
}
