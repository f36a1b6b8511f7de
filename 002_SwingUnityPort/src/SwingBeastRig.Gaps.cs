using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingBeastRig
    {
        // ---- bone indices, in the order of SwingBeastBody's 39 joint names ---------------------------
        // (declared here, not by a using static, because a namespace Swing.Core exists)
        public const int Core = 0, Haunch = 1, Loin = 2, Chest = 3, Nk0 = 4, Nk2 = 5, Head = 6, Jaw = 7, ErL = 8, ErR = 9;
        /// <summary>Fore legs: blade, humerus, forearm, metacarpus, forepaw, five in a row from ScapL / ScapR.</summary>
        public const int ScapL = 10, HumL = 11, PawFL = 14, ScapR = 15;
        /// <summary>Hind legs: femur, tibia, metatarsus, hind paw, four in a row from FemL / FemR.</summary>
        public const int FemL = 20, FemR = 24;
        /// <summary>Six tail bones from Tail0.</summary>
        public const int Tail0 = 28;
        public const int Spine1 = 34, Spine2 = 35, Spine4 = 36, Spine5 = 37, NeckM = 38;
        /// <summary>The rig's joint count.</summary>
        public const int Count = 39;
        /// <summary>The spine from haunch to chest; the loin stands as its third bone.</summary>
        public static readonly int[] SpineBones = { Haunch, Spine1, Spine2, Loin, Spine4, Spine5, Chest };
    }
}
