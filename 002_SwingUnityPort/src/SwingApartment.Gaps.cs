using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>
        /// A lounge group in the lobby hall, centred at (x, z) in plan feet: a rug, a sofa facing
        /// two armchairs across a glass-topped table, and a floor lamp at the sofa's end.
        /// </summary>
        private static void LobbyLounge(float x, float z, ref LobbyKit kit)
        {
            LobbyBox("LoungeRug", kit.rug, 14f, 0.04f, 11f, x, 0.06f, z, ref kit);

            // Sofa on the -z side, facing +z.
            float sofaZ = z - 3.6f;
            LobbySolid("SofaSeat", kit.leather, 8f, 1.4f, 2.8f, x, 0.1f, sofaZ, ref kit)
                .gameObject.AddComponent<SwingSeat>().Configure(new Vector3(0f, 0f, 1f));
            LobbySolid("SofaBack", kit.leather, 8f, 1.6f, 0.7f, x, 1.5f, sofaZ - 1.05f, ref kit);
            LobbyBox("SofaArm", kit.leather, 0.6f, 2.1f, 2.8f, x - 4.3f, 0.1f, sofaZ, ref kit);
            LobbyBox("SofaArm", kit.leather, 0.6f, 2.1f, 2.8f, x + 4.3f, 0.1f, sofaZ, ref kit);

            // Two armchairs on the +z side, facing -z.
            float chairZ = z + 3.8f;
            foreach (float cx in new[] { x - 2.4f, x + 2.4f })
            {
                LobbySolid("ArmchairSeat", kit.leatherLt, 2.8f, 1.4f, 2.6f, cx, 0.1f, chairZ, ref kit)
                    .gameObject.AddComponent<SwingSeat>().Configure(new Vector3(0f, 0f, -1f));
                LobbySolid("ArmchairBack", kit.leatherLt, 2.8f, 1.6f, 0.6f, cx, 1.5f, chairZ + 1f, ref kit);
            }

            // Coffee table: bronze legs under a glass top.
            foreach (float lx in new[] { -1.7f, 1.7f })
                foreach (float lz in new[] { -0.8f, 0.8f })
                    LobbyBox("TableLeg", kit.bronze, 0.12f, 1.3f, 0.12f, x + lx, 0.06f, z + lz, ref kit);
            LobbySolid("TableTop", kit.glassTop, 4f, 0.08f, 2f, x, 1.36f, z, ref kit);

            // Floor lamp beside the sofa's end.
            float lampX = x + 5.2f;
            LobbyDisc("LampFoot", kit.bronze, 0.6f, 0.08f, lampX, 0.06f, sofaZ, false, ref kit);
            LobbyDisc("LampStem", kit.bronze, 0.06f, 4.6f, lampX, 0.14f, sofaZ, false, ref kit);
            LobbyDisc("LampShade", kit.shade, 0.75f, 1f, lampX, 4.6f, sofaZ, false, ref kit);
            LobbyLamp(lampX, 5f, sofaZ, 90f, 25f, ref kit);
        }

        /// <summary>
        /// A planter at (x, z) in plan feet: a round pot with a clump of leaves that sheds when
        /// struck.
        /// </summary>
        private static void LobbyPlanter(float x, float z, ref LobbyKit kit)
        {
            LobbyDisc("PlanterPot", kit.pot, 1.2f, 2.4f, x, 0.06f, z, true, ref kit);
            Transform crown = LobbyBox("PlantCrown", kit.leaf, 2.6f, 2.8f, 2.6f, x, 2.4f, z, ref kit);
            crown.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
            SwingBreakable.Mark(crown, kit.leaf, SwingBreakable.Stuff.Foliage);
        }
    }
}
