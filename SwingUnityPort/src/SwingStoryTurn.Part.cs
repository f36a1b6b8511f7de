/*
 * Declares private nested types for the partial SwingStoryTurn component: two enumerations of
 * named states and a small mutable value struct.
 */
namespace Swing.UnityPort
{
    using UnityEngine;

    public sealed partial class SwingStoryTurn : MonoBehaviour
    {
        /// <summary>
        /// Values take implicit numbers in listed order, from Idle as 0 to Off as 16, so reordering
        /// members changes their numbers.
        /// </summary>
        private enum Part { Idle, Call, ToDam, Walk, Desk, Waking, Contained, Beam, White, Card, Grant, Escape, Out, Float, Black, Cards, Off }
        private enum Score { Game, Hush, Drone, Dread, Float, Beam }

        private struct Parcel { public Vector3 p, v; public float born; public bool down; }
    }
}
