/*
 * Wraps a single MiraRiaRequest in a scheduler job and converts its outcome into node and job
 * state. JobMain either sends the request or, when in the AsyncQuery state, polls for an async
 * result. It then moves the node into or out of async wait mode, marks a wrong password on HTTP
 * 401, and raises a completion event on both the normal path and the exception path. Cancel and
 * Pause act at once on idle states and go through the request's CancelRequest for running ones.
 * Access to the node is gated by a per-node lock taken in GetRequestToken, and
 * MiraRiaJobStateConverter maps job states to localized display text.
 */
using System;


namespace TelleVex.Scheduler {
    /// <summary>
    /// A scheduler job that runs one MiraRiaRequest and maps its result onto the node's async-wait
    /// and authentication state.
    /// </summary>
    public class MiraRiaJob : SxsJob {
        /// <summary>
        /// ToString handles a null Request, but the other members use it without checking.
        /// </summary>
        public MiraRiaRequest Request;

        public MiraRiaJob(int priority, MiraRiaRequest request) : base(priority) {
            Request = request;
        }

        public override string ToString() {
            if(Request != null) {
                return String.Format("MiraRiaJob #{0} {1} State:{2}", Id, Request.ToString(), internalState);
            }
            else {
                return String.Format("MiraRiaJob #{0} ** Empty Job **", Id);
            }
        }

        public override void JobMain(object state) {
            base.JobMain(state);
            try {
                OnJobStartedEventHandler(new SxsStartEventArgs(this));
                Request.UpdateProgressMessage += Request_UpdateProgressMessage;
                MiraRiaResultCode result;
                // AsyncQuery means the command was already accepted, so this run polls for its
                // result instead of sending the request again.
                if(State == SxsJobState.AsyncQuery) {
                    result = Request.GetAsyncResult();
                }
                else {
                    result = Request.Request();
                }

                // AcceptAsyncCmd puts the node into async wait. AsyncCmdInProgress leaves it there
                // and only refreshes the progress text. Any other result, including 401, ends
                // async wait.
                if(result == MiraRiaResultCode.AcceptAsyncCmd) {
                    Request.Node.EnterAsyncWaitMode();
                }
                else if(result == MiraRiaResultCode.AsyncCmdInProgress) {
                    UpdateAsyncWaitingMessage();
                }
                else if(result == MiraRiaResultCode.HttpUnauthorized) {
                    Request.Node.AuthStatus = AuthStatus.WrongPassword;
                    Request.Node.ExitAsyncWaitMode();
                }
                else {
                    Request.Node.ExitAsyncWaitMode();
                }
                // The handler is detached on both paths, so running the same job again does not
                // stack subscriptions on the request.
                Request.UpdateProgressMessage -= Request_UpdateProgressMessage;

                OnJobCompleteEventHandler(new SxsJobEventArgs(result, this));
            }
            catch(Exception ex) {
                Request.UpdateProgressMessage -= Request_UpdateProgressMessage;
                // The exception message becomes the job's progress text, and the result is
                // reported as InternalSchedulerError.
                ProgressMessage = ex.Message;
                OnJobCompleteEventHandler(new SxsJobEventArgs(MiraRiaResultCode.InternalSchedulerError, this));
            }
        }

        public override bool Cancel() {
            // The repeat interval is cleared before any state check, including in the branches
            // that return false.
            RepeatInterval = 0;
            switch(internalState) {
                // Jobs that are not running are canceled immediately, and a Canceled completion
                // event is raised.
                case SxsJobState.WaitLinkedJob:
                case SxsJobState.WaitGroupJob:
                case SxsJobState.Standby:
                case SxsJobState.Pause:
                case SxsJobState.AuthFailed:
                case SxsJobState.Failed:
                case SxsJobState.RepeatQueued:
                case SxsJobState.Queued:
                case SxsJobState.WaitForRetry:
                    State = SxsJobState.Canceled;
                    OnJobCompleteEventHandler(new SxsJobEventArgs(MiraRiaResultCode.Canceled, this));
                    return true;
                // Running states return true either way. The state changes to CancelPending only
                // when the request accepts the cancellation; otherwise only the IsCancelPending
                // flag is set.
                case SxsJobState.Processing:
                case SxsJobState.AsyncQuery:
                    if(Request.CancelRequest()) {
                        IsCancelPending = true;
                        State = SxsJobState.CancelPending;
                        return true;
                    }
                    IsCancelPending = true;
                    return true;
                case SxsJobState.AsyncWaiting:
                    State = SxsJobState.Canceled;
                    OnJobCompleteEventHandler(new SxsJobEventArgs(MiraRiaResultCode.Canceled, this));
                    return true;
                // Complete, Canceled, CancelPending, OfflinePaused and any other unlisted state
                // return false.
                default:
                    return false;
            }
        }

        public override bool Pause() {
            switch(internalState) {
                case SxsJobState.RepeatQueued:
                case SxsJobState.Queued:
                case SxsJobState.WaitForRetry:
                    State = SxsJobState.Pause;
                    return true;
                // A job that is processing cannot stop at once. The request is asked to cancel,
                // its return value is ignored, and IsPausePending records the pause. AsyncQuery
                // and AsyncWaiting jobs cannot be paused.
                case SxsJobState.Processing:
                    Request.CancelRequest();
                    IsPausePending = true;
                    return true;
                default:
                    return false;
            }
        }

        public override bool GetRequestToken() {
            // The second argument is true only while the job is waiting on an async command.
            return Request.Node.LockMiraRiaAccess(false, State == SxsJobState.AsyncWaiting);
        }

        public override bool ReleaseRequestToken() {
            Request.Node.ReleaseMiraRiaAccess();
            return true;
        }

        public override bool Initialize() {
            // The previous result is released before the target host is resolved again.
            Request.ReleaseResult();
            Request.UpdateTargetHost();
            return true;
        }

        public override bool Wakeup() {
            // The job moves back to Queued only when its node is reachable online. Otherwise its
            // state is unchanged and false is returned.
            if(Request.Node.Routing.IsOnlineAccessable) {
                State = SxsJobState.Queued;
                return true;
            }
            return false;
        }

        /// <summary>
        /// During async wait, the progress text is the second non-empty line of the raw reply. For
        /// example, "BUSY\r\n42% copied\r\n" gives "42% copied", and a reply with fewer lines
        /// clears the text.
        /// </summary>
        protected void UpdateAsyncWaitingMessage() {
            if(Request.ResultCode != MiraRiaResultCode.AsyncCmdInProgress) {
                return;
            }
            var lines = Request.RawResultString.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if(lines.Length >= 2) {
                ProgressMessage = lines[1];
            }
            else {
                ProgressMessage = "";
            }
        }

        /// <summary>
        /// The base version returns the given interval unchanged. MiraRiaAdaptiveAsyncJob overrides
        /// it.
        /// </summary>
        public virtual int GetAsyncInterval(int interval) {
            return interval;
        }
    }

    public class MiraRiaJobStateConverter {
        /// <summary>
        /// States without a case here, such as WaitGroupJob, fall back to the enum name.
        /// </summary>
        public static string ToString(SxsJobState state) {
            switch(state) {
                case SxsJobState.Standby:
                    return Properties.Resources.JobState_Standby;
                case SxsJobState.RepeatQueued:
                    return Properties.Resources.JobState_RepeatQueued;
                case SxsJobState.Queued:
                    return Properties.Resources.JobState_Queued;
                case SxsJobState.Processing:
                    return Properties.Resources.JobState_Processing;
                case SxsJobState.Complete:
                    return Properties.Resources.JobState_Complete;
                case SxsJobState.WaitForRetry:
                    return Properties.Resources.JobState_WaitForRetry;
                case SxsJobState.AsyncWaiting:
                    return Properties.Resources.JobState_AsyncWaiting;
                case SxsJobState.AsyncQuery:
                    return Properties.Resources.JobState_AsyncQuery;
                case SxsJobState.AuthFailed:
                    return Properties.Resources.JobState_AuthFailed;
                case SxsJobState.Failed:
                    return Properties.Resources.JobState_Failed;
                case SxsJobState.Pause:
                    return Properties.Resources.JobState_Pause;
                case SxsJobState.CancelPending:
                    return Properties.Resources.JobState_CancelPending;
                case SxsJobState.Canceled:
                    return Properties.Resources.JobState_Canceled;
                case SxsJobState.OfflinePaused:
                    return Properties.Resources.JobState_OfflinePaused;
                case SxsJobState.WaitLinkedJob:
                    return Properties.Resources.JobState_WaitLinkedJob;
            }
            return state.ToString();
        }
    }
}
