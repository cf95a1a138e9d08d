/*
 * Carries a scheduler event's code, the related job and the MiraRia result code to handlers; the
 * constructor takes the result code before the job.
 */
using TelleVex.MiraRia;
using System;
using System.Collections.Concurrent;

namespace TelleVex.Scheduler
{
    public class MirariaSchedulerEventArgs : EventArgs
    {
        public MirariaSchedulerEventCode Code;
        public SxsJob Job;
        public MiraRiaResultCode MiraRiaCode;

        public MirariaSchedulerEventArgs(MirariaSchedulerEventCode code, MiraRiaResultCode rpcCode, SxsJob job)
        {
            Code = code;
            Job = job;
            MiraRiaCode = rpcCode;
        }
    }
}
