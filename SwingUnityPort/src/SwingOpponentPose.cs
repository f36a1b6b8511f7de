using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The standing pose of a man on foot: where each of his sixteen nodes goes for his anchor,
    /// facing, gait, crouch, aim and strike, written onto the nodes while he is not a ragdoll.
    /// </summary>
    public static class SwingOpponentPose
    {
        /// <summary>Node offsets from the anchor for a man facing -z (model units).</summary>
        static readonly Vector3[] Rest =
        {
            new Vector3(0f, 5.9f, 0f), new Vector3(0f, 9.55f, 0f), new Vector3(0f, 10.95f, 0f), new Vector3(0f, 12.35f, 0f),
            new Vector3(-2.18f, 10.35f, 0f), new Vector3(2.18f, 10.35f, 0f), new Vector3(-2.55f, 7.85f, -0.18f), new Vector3(2.55f, 7.85f, -0.18f),
            new Vector3(-2.42f, 5.28f, -0.42f), new Vector3(2.42f, 5.28f, -0.42f), new Vector3(-1.08f, 5.72f, 0f), new Vector3(1.08f, 5.72f, 0f),
            new Vector3(-1.08f, 3.02f, -0.24f), new Vector3(1.08f, 3.02f, -0.24f), new Vector3(-1.08f, 0.56f, -0.62f), new Vector3(1.08f, 0.56f, -0.62f)
        };

        /// <summary>
        /// Puts him on his feet in the given AI mode: his falls, staggers and pulls are forgotten
        /// and his nodes are set on the standing pose with no speed left in them.
        /// </summary>
        public static void PrepareStanding(SwingOpponent o, string mode)
        {
            if (o == null) return;
            o.state = "stand";
            o.aiMode = mode;
            o.ragT = 0f; o.settleT = 0f; o.recoverT = 0f; o.staggerT = 0f; o.attackT = 0f; o.attackHit = false;
            o.moveSpeed = 0f; o.pullVX = 0f; o.pullVZ = 0f; o.pullAge = 0f;
            o.corpseSleeping = false; o.WantsRecovery = false;
            for (int j = 0; j < SwingOpponent.NodeCount; j++)
            {
                Vector3 p = Target(o, j, 0f, 0f, 0f);
                SwingOpponent.Node n = o.N[j];
                n.pos = p; n.prev = p; n.rest = p; n.lastGood = p;
            }
        }

        /// <summary>
        /// Moves every node toward its target by k (1 puts it there). A small step keeps its
        /// speed in prev, so a man knocked down mid-stride falls on with it.
        /// </summary>
        public static void Write(SwingOpponent o, float k)
        {
            if (o == null) return;
            float stride = Mathf.Clamp01(o.moveSpeed / 30f);
            float lean = o.aiMode == "attack" && o.attackDur > 0f ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(o.attackT / o.attackDur)) : 0f;
            for (int j = 0; j < SwingOpponent.NodeCount; j++)
            {
                SwingOpponent.Node n = o.N[j];
                Vector3 was = n.pos;
                n.pos = Vector3.Lerp(was, Target(o, j, stride, lean, o.crouch), Mathf.Clamp01(k));
                n.prev = (n.pos - was).sqrMagnitude < 4f ? was : n.pos;
                n.rest = n.pos;
            }
        }

        /// <summary>
        /// Where node j goes: the rest offset turned to his facing, with legs and arms swung by
        /// stride (0..1) along his walk phase, the torso bent and the striking limb thrown by lean
        /// (0..1), the body lowered by crouch (0..1) and the hands raised by his aim.
        /// </summary>
        public static Vector3 Target(SwingOpponent o, int j, float stride, float lean, float crouch)
        {
            Vector3 p = Rest[j];
            float s = Mathf.Sin(o.walkPhase), lift = Mathf.Max(0f, Mathf.Cos(o.walkPhase));
            bool left = j >= 4 && (j & 1) == 0;
            float side = left ? 1f : -1f;
            if (j >= 10)
            {
                // Legs: knees and feet swing fore and aft, the foot in the air lifts.
                float w = j >= 14 ? 2.2f : j >= 12 ? 1.2f : 0.2f;
                p.z += side * s * stride * w;
                if (j >= 12) p.y += stride * (left ? lift : Mathf.Max(0f, -Mathf.Cos(o.walkPhase))) * (j >= 14 ? 0.9f : 0.5f);
                if (j < 14) p.y -= crouch * (j >= 12 ? 0.8f : 2f);
                if (j >= 12 && j < 14) p.z -= crouch * 1.4f;
            }
            else
            {
                // Body and arms come down with the crouch and bend into a strike.
                p.y -= crouch * 2f;
                if (j >= 1) p.z -= lean * (p.y - 5.9f) * 0.12f;
                if (j >= 6)
                {
                    float w = j >= 8 ? 1.6f : 0.8f;
                    p.z -= side * s * stride * w;
                    if (o.gun && o.aimPose > 0f)
                    {
                        // Both hands come up to the chest line and forward onto the aim.
                        Vector3 aim = new Vector3(j >= 8 ? side * -0.4f : side * -1.6f, 9.2f - crouch * 2f, j >= 8 ? -4.2f : -2.2f);
                        p = Vector3.Lerp(p, aim, o.aimPose);
                    }
                }
                if (j == 9 && lean > 0f && o.attackKind != "kick") p += new Vector3(-1.8f, 3.2f, -4.4f) * lean;
            }
            if (j == 15 && lean > 0f && o.attackKind == "kick") p += new Vector3(0f, 5f, -5f) * lean;
            Vector3 f = new Vector3(o.forward.x, 0f, o.forward.z);
            Quaternion q = f.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(-f.normalized, Vector3.up) : Quaternion.identity;
            return o.anchor + q * p;
        }
    }
}
