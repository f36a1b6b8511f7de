namespace Swing.UnityPort
{
    /// <summary>The bus escort's raid waves, by the number the bus job keeps in its wave counter.</summary>
    public static class SwingJobEscort
    {
        /// <summary>The wave once the ambush has closed on the bus: a restage picks up here.</summary>
        public const int Close = 2;     // chosen: wave 2 follows the ambush on both sides
    }
}
