namespace Swing.UnityPort
{
    /// <summary>What the animal lab keeps for the session beside its own panel: how many of the
    /// street's people it stands on their marks in front of him.</summary>
    public static class SwingLab
    {
        public static int People = 5;   // the lab's own starting count (_peopleN)
    }
}
