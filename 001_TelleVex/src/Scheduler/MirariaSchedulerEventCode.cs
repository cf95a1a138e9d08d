/*
 * Numbers scheduler events 0 to 9: queueing, requesting, completion, failure, retry, cancellation,
 * routing change, async query, auth failure and pause.
 */
namespace TelleVex.Scheduler
{
    public enum MirariaSchedulerEventCode : int
    {
        Queued = 0,
        Requesting = 1,
        Complete = 2,
        Failed = 3,
        RetryQueued = 4,
        Canceled = 5,
        RoutingChanged = 6,
        AsyncQuery = 7,
        AuthFailed = 8,
        Paused = 9,
    }
}
