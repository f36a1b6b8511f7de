using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The mission rows of the pause menu (retry the checkpoint, quit the mission) and what
    /// going home asks of the running mission. The running mission is the job that SwingJobs
    /// holds; each question is answered from it.
    /// </summary>
    public static class SwingMissionMenu
    {
        /// <summary>
        /// Whether a retry row belongs in the menu. label names the checkpoint; why is empty when
        /// the retry can run now, else the reason it can't.
        /// </summary>
        public static bool Retry(out string label, out string why)
        {
            label = ""; why = "";
            if (!SwingJobs.Running) return false;
            string stage = SwingJobs.StageName;
            label = stage != null ? "again from " + stage : SwingJobs.NowName ?? "";
            if (SwingJobs.Retrying) why = "a retry is under way";
            else if (!SwingJobs.CanRetry) why = "no checkpoint yet";
            return true;
        }

        /// <summary>
        /// Whether a quit row belongs in the menu. label names the mission; why is empty when it
        /// can be given up now, else the reason it can't.
        /// </summary>
        public static bool Quit(out string label, out string why)
        {
            label = ""; why = "";
            if (!SwingJobs.Running) return false;
            label = SwingJobs.NowName ?? "";
            if (SwingJobs.Retrying) why = "a retry is under way";
            return true;
        }

        /// <summary>Why going home can't happen now; empty when it can.</summary>
        public static string HomeBlocked()
        {
            if (SwingSaveGame.Busy) return "saving";
            if (SwingJobs.Retrying) return "a retry is under way";
            if (SwingPlayerDamage.Dead) return "not while he's down";
            return "";
        }

        public static void DoRetry()
        {
            string label, why;
            if (!Retry(out label, out why) || why.Length > 0) return;
            SwingJobs.Retry("from the pause menu", false);
        }

        public static void DoQuit()
        {
            string label, why;
            if (!Quit(out label, out why) || why.Length > 0) return;
            SwingJobs.Quit();
        }

        /// <summary>
        /// Going home: the running mission is let go as a handover, not as a quit.
        /// </summary>
        public static void StandDown()
        {
            if (SwingJobs.Running) SwingJobs.Forget();
        }
    }
}
