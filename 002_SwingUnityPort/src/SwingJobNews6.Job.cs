namespace Swing.UnityPort
{
    /// <summary>
    /// The News 6 job's claim on the Y button. These files hold the job's places (the station,
    /// the deck and the field) but no job that runs on them, so nothing holds Y for it.
    /// </summary>
    public static class SwingJobNews6
    {
        public static bool OwnsY => false;
    }
}
