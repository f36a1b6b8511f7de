namespace Swing.UnityPort
{
    /// <summary>
    /// Shared levels for the sea-side ambience beds (0 silent .. 1 full), as the flocks that
    /// feed a bed start them.
    /// </summary>
    public static class SwingWaterAtlasBoard
    {
        // The level a bed starts at before anything is heard: silent, so it fades in from
        // nothing. Chosen value; the callers only start from it.
        public const float BedAtCitySurveyEyes = 0f;

        // The "last level sent" of a bed that has never been sent: zero, so no closing send
        // goes out before the first real one.
        public const float BedNever = 0f;
    }
}
