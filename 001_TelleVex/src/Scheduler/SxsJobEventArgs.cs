/*
 * Event argument types for scheduler job events: one carries a result code and its job, one
 * carries a started job, and one carries a progress message and its job. Each stores the values
 * given to its constructor and exposes them through getter-only properties, so handlers can read
 * them but not replace them.
 */
using System;

namespace TelleVex.Scheduler
{
    public class SxsJobEventArgs : EventArgs
    {
        private MiraRiaResultCode ResultCodeIn;
        private SxsJob          sxsJobIn;

        /// <summary>
        /// Both values are stored as given, with no null check, and come back unchanged through
        /// ResultCode and Job.
        /// </summary>
        public SxsJobEventArgs
        ( MiraRiaResultCode result, SxsJob mirariaJob )
        {
            ResultCodeIn = result;
            sxsJobIn     = mirariaJob;
        }
        public MiraRiaResultCode ResultCode
        {
            get{ return ResultCodeIn; }
        }
        public SxsJob Job
        {
            get{ return sxsJobIn; }
        }

    }

    public class SxsStartEventArgs : EventArgs
    {
        private SxsJob          sxsJobIn;

        public SxsStartEventArgs
        ( SxsJob sxsJob )
        {
            sxsJobIn     = sxsJob;
        }
        public SxsJob Job
        {
            get{ return sxsJobIn; }
        }

    }

    public class SxsJobProgressUpdateEventArgs : EventArgs
    {
        private string          strProgress;
        private SxsJob          sxsJobIn;

        public SxsJobProgressUpdateEventArgs
        ( string s, SxsJob sxsJob )
        {
            strProgress  = s;
            sxsJobIn     = sxsJob;
        }
        public string Message
        {
            get{ return strProgress; }
        }
        public SxsJob Job
        {
            get{ return sxsJobIn; }
        }

    }
}
