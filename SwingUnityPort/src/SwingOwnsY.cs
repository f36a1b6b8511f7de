/*
 * Combines boolean flags read from many other classes into three read-only queries, each
 * recomputed on every access with no stored state. Any folds in Rings plus further flags, while
 * Hold forwards a single flag.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Swing.UnityPort
{
    public static class SwingOwnsY
    {
        public static bool Any
        {
            get
            {
                // Short-circuits at the first true flag, so getters listed after it are not
                // evaluated; Rings counts here as a single term.
                return SwingSurrender.Busy
                    || SwingJobPower.OwnsY
                    || SwingJobBank.OwnsY
                    || Rings
                    || SwingStoreFire.OwnsY
                    || SwingStoryDam.OwnsY
                    || SwingSpaceplane.OwnsY
                    || SwingSpaceHatch.OwnsY
                    || SwingSpaceplaneBay.OwnsY
                    || SwingLairLock.OwnsY
                    || SwingSeatAloft.HoldsY;
            }
        }

        public static bool Hold
        {
            // Reads only the range mission's HoldsY flag, which is separate from the OwnsY flag
            // used in Rings, and Any does not include it.
            get { return SwingRangeMission.HoldsY; }
        }

        public static bool Rings
        {
            get
            {
                // Any one of these twenty flags being true makes Rings true, and through it Any as
                // well.
                return SwingCourseMission.OwnsY
                    || SwingRangeMission.OwnsY
                    || SwingOverwatch.OwnsY
                    || SwingClosetSpot.OwnsY
                    || SwingRingRun.OwnsY
                    || SwingSwingSchool.OwnsY
                    || SwingRooftopRun.OwnsY
                    || SwingSpeedRun.OwnsY
                    || SwingWebRun.OwnsY
                    || SwingSkydive.OwnsY
                    || SwingSideJobs.OwnsY
                    || SwingJobs.OwnsY
                    || SwingJobSniper.OwnsY
                    || SwingJobNews6.OwnsY
                    || SwingJobGala.OwnsY
                    || SwingJobZoo.OwnsY
                    || SwingStoryLair.OwnsY
                    || SwingJobBus.OwnsY
                    || SwingJobCarrier.OwnsY
                    || SwingJobSubway.OwnsY;
            }
        }
    }
}
