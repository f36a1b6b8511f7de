using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryZooBeasts : MonoBehaviour
    {
        /// <summary>The three beasts' indices into _b, _pane and the house's rooms, in Who's order.</summary>
        const int Lion = 0, Ape = 1, Croc = 2;

        /// <summary>The lioness's states, kept in the int _lionessSt: lying up, pacing, walking
        /// to a slab, eating it.</summary>
        static class LionessSt
        {
            public const int Lie = 0, Pace = 1, ToFood = 2, Eat = 3;
        }
    }
}
