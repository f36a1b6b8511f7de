namespace Swing.UnityPort
{
    /// <summary>
    /// The wall contacts of a rig: where its hands and feet meet a wall while it climbs. The
    /// settings menu keeps a handle to the rig's own, found through the rig.
    /// </summary>
    public sealed class SwingWallContacts
    {
    }
}
