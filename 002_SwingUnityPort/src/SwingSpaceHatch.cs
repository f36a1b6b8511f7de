namespace Swing.UnityPort
{
    /// <summary>
    /// The space hatch's claim on the Y button. No file here builds a space hatch to float at, so
    /// nothing holds Y for it.
    /// </summary>
    public static class SwingSpaceHatch
    {
        public static bool OwnsY => false;
    }
}
