namespace TelleVex.Scheduler
{
    /// <summary>
    /// Job states. The ordering differs from MirariaSchedulerEventCode, so for example AuthFailed is
    /// 5 here but 8 there. Do not cast one enum to the other.
    /// </summary>
    public enum SxsJobState : int
    {
        OfflinePaused = 0,
        WaitLinkedJob = 1,
        WaitGroupJob = 2,
        Standby = 3,
        Pause = 4,
        AuthFailed = 5,
        Failed = 6,
        CancelPending = 7,
        Canceled = 8,
        Complete = 9,
        RepeatQueued = 10,
        Queued = 11,
        Processing = 12,
        WaitForRetry = 13,
        AsyncWaiting = 14,
        AsyncQuery = 15,
    }
}
