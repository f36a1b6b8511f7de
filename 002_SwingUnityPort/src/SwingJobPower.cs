namespace Swing.UnityPort
{
    /// <summary>
    /// The power job's claim on the Y button. These files hold the job's set (SwingJobPowerSet)
    /// and the grid (SwingJobPowerGrid) but no job that runs on them, so nothing holds Y for it.
    /// </summary>
    public static class SwingJobPower
    {
        public static bool OwnsY => false;
    }
}
