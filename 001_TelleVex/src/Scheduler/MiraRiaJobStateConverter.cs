/*
 * Maps each listed job state to its localized display text, using one Resources string per
 * SxsJobState case. A state with no case here, including an undefined numeric value cast to the
 * enum, falls back to the enum's own ToString, which gives its member name or its number.
 */
using TelleVex.Properties;
using TelleVex.Scheduler;

namespace TelleVex.Scheduler
{
    public class MiraRiaJobStateConverter
    {
        /// <summary>
        /// Static and stateless, so callers use it without creating an instance.
        /// </summary>
        public static string ToString(SxsJobState state)
        {
            switch (state)
            {
                case SxsJobState.Standby:
                    return Resources.JobState_Standby;
                case SxsJobState.RepeatQueued:
                    return Resources.JobState_RepeatQueued;
                case SxsJobState.Queued:
                    return Resources.JobState_Queued;
                case SxsJobState.Processing:
                    return Resources.JobState_Processing;
                case SxsJobState.Complete:
                    return Resources.JobState_Complete;
                case SxsJobState.WaitForRetry:
                    return Resources.JobState_WaitForRetry;
                case SxsJobState.AsyncWaiting:
                    return Resources.JobState_AsyncWaiting;
                case SxsJobState.AsyncQuery:
                    return Resources.JobState_AsyncQuery;
                case SxsJobState.AuthFailed:
                    return Resources.JobState_AuthFailed;
                case SxsJobState.Failed:
                    return Resources.JobState_Failed;
                case SxsJobState.Pause:
                    return Resources.JobState_Pause;
                case SxsJobState.CancelPending:
                    return Resources.JobState_CancelPending;
                case SxsJobState.Canceled:
                    return Resources.JobState_Canceled;
                case SxsJobState.OfflinePaused:
                    return Resources.JobState_OfflinePaused;
                case SxsJobState.WaitLinkedJob:
                    return Resources.JobState_WaitLinkedJob;
                // The default case means an unlisted value still yields text and nothing is
                // thrown.
                default:
                    return state.ToString();
            }
        }

    }
}
