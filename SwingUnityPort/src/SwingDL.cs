namespace Swing.UnityPort
{
    /// <summary>
    /// Clears his hands before a film puts a prop in them: a grenade in hand is pocketed and a
    /// held thing is let go.
    /// </summary>
    public static class SwingDL
    {
        public static void Stow()
        {
            SwingCarry.Pocket();
            SwingCarry.DropThing();
        }
    }
}
