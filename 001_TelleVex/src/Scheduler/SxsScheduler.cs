/*
 * Keeps a shared list of jobs, picks due jobs by priority, state and run time, and runs each one
 * on the thread pool, bounded by a count of free run slots. The job's completion event calls back
 * into OnJobComplete, which turns the result code into the job's next state: complete, repeat,
 * poll again, retry, offline pause, pause, cancel or fail. It then requeues chained and grouped
 * jobs that were waiting on that job. JobList also serves as the lock for list and state changes.
 * StartProcess or StartOnCurrentThread must run before any job is dispatched, and StopProcess
 * drops the slot count to zero and cancels the active jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TelleVex.Utils;


namespace TelleVex.Scheduler
{
    /// <summary>
    /// Each code is a distinct bit, but the scheduler raises one code per event.
    /// </summary>
    [Flags]
    public enum MirariaSchedulerEventCode
    {
        Requesting = 0x01,
        Complete = 0x04,
        Failed = 0x08,
        AsyncQuery = 0x10,
        AsyncComplete = 0x20,
        RetryQueued = 0x40,
        AuthFailed = 0x80,
        Paused = 0x100,
        Canceled = 0x200,
        Recovered = 0x400
    }

    /// <summary>
    /// Describes one job state change; RpcResultCode is None when the notification carries no
    /// result code.
    /// </summary>
    public sealed class MirariaSchedulerEventArgs
    {
        public readonly MirariaSchedulerEventCode SubEventCode;
        public readonly MiraRiaResultCode RpcResultCode;
        public readonly SxsJob TargetJob;

        public MirariaSchedulerEventArgs(MirariaSchedulerEventCode subcode, MiraRiaResultCode rpcCode, SxsJob job)
        {
            SubEventCode = subcode;
            RpcResultCode = rpcCode;
            TargetJob = job;
        }
    }

	public class SxsScheduler : IDisposable
	{
		/// <summary>
		/// Both the job collection and the lock object; GetJobFromIndex, GetJobFromId and the
		/// Contains check in CancelJob read it without taking the lock.
		/// </summary>
		public List<SxsJob> JobList;
		/// <summary>
		/// Free run slots: taken when a Queued, WaitForRetry or RepeatQueued job is dispatched, and
		/// not given back while the job goes through async polling. It can go negative after the
		/// thread count is lowered.
		/// </summary>
		protected int	FreeJobCount;
		protected int MaxJobCount;
		protected bool RunningFlag;
		protected volatile bool MainLoopRunning; // set from the start until the main loop has ended
		protected int JobSequencialCounter;
		/// <summary>
		/// Advances only when the main loop's 500 ms wait times out, so the periodic work it paces
		/// runs on idle ticks rather than wall time.
		/// </summary>
		private uint schedulerTick;

		/// <summary>
		/// Starts signaled, so the first idle wait returns at once. Each completion that frees a
		/// slot sets it, which wakes the main loop early.
		/// </summary>
		private AutoResetEvent AJobCompleteEvent = new AutoResetEvent(true);

		/// <summary>
		/// The retry interval is used in seconds, and the async query interval is held in
		/// milliseconds.
		/// </summary>
		private int LocalCommunicationRetryCount = 5, // frame definition
			LocalCommunicationRetryInterval = 30,		// frame definition
			LocalAsyncCommandQueryInterval = 5 * 1000;  // frame definition

		public int CommunicationRetryCount {
			get {
				return LocalCommunicationRetryCount;
			}
			set {
				LocalCommunicationRetryCount = value;
			}
		}

		public int CommunicationRetryInterval {
			get {
				return LocalCommunicationRetryInterval;
			}
			set {
				LocalCommunicationRetryInterval = value;
			}
		}

		/// <summary>
		/// The getter returns milliseconds, but the setter takes seconds: setting 5 makes it read
		/// back as 5000.
		/// </summary>
		public int AsyncCommandQueryInterval {
			get {
				return LocalAsyncCommandQueryInterval;
			}
			set {
				LocalAsyncCommandQueryInterval = value * 1000;
			}
		}

		public SxsScheduler()
		{
			JobList = new List<SxsJob>();
			FreeJobCount = 0;
			MaxJobCount = 0;
			RunningFlag = false;
			JobSequencialCounter = 0;
		}

		/// <summary>
		/// The event is disposed under the JobList lock because OnJobComplete sets it inside that
		/// same lock, so a late completion cannot touch it mid-dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing) {
				StopProcess(true);
				// The main loop and the last job's Set must be done with the event first.
				while (MainLoopRunning)
					Thread.Sleep(100);
				lock (JobList) {
					AJobCompleteEvent.Dispose();
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// An Id of 0 gets the next sequence number. No group wakeup runs here, unlike the range
		/// adders.
		/// </summary>
		public uint AddNewJob(SxsJob newJob)
		{
			lock (JobList) {
				if (newJob.Id == 0)
					newJob.Id = (uint) GetNextJobId();
				JobList.Add(newJob);
				newJob.IsAttachedScheduler = true;
			}
			OnJobListChanged();
			return newJob.Id;
		}

		/// <summary>
		/// Each job after the first is related to the one before it. For [A, B, C], B is related to
		/// A and C to B, so WakeupRelatedWaitingJobs requeues a WaitLinkedJob successor only once
		/// its predecessor completes.
		/// </summary>
		public int AddChainedNewJobs(SxsJob[] newJobArr)
		{
			int added = 0;
			lock (JobList) {
				SxsJob prevChainedJob = null;
				foreach (var job in newJobArr) {
					if (job.Id == 0)
						job.Id = (uint) GetNextJobId();
					if (prevChainedJob != null) {
						job.SetRelatedJob(prevChainedJob);
					}
					prevChainedJob = job;
					JobList.Add(job);
					job.IsAttachedScheduler = true;
					++added;
				}
				// Queues the lowest-priority-value waiting jobs of each group that appears in the
				// new batch.
				WakeupGroupFirstWaitingJobs(newJobArr);
			}
			OnJobListChanged();
			return added;
		}

		/// <summary>
		/// Same id assignment and group wakeup as the chained form, without linking the jobs.
		/// </summary>
		public int AddNewJobRange(SxsJob[] newJobArr)
		{
			int added = 0;
			lock (JobList) {
				foreach (var job in newJobArr) {
					if (job.Id == 0)
						job.Id = (uint) GetNextJobId();
					JobList.Add(job);
					job.IsAttachedScheduler = true;
					++added;
				}
				WakeupGroupFirstWaitingJobs(newJobArr);
			}
			OnJobListChanged();
			return added;
		}

		/// <summary>
		/// Removes only the first job with that id and leaves jobs that wait on it in the list.
		/// </summary>
		public bool RemoveJob(uint jobId)
		{
			bool ret = false;
			lock (JobList) {
				var theJob = JobList.Where(theJob1 => theJob1.Id == jobId).FirstOrDefault();
				if (theJob != null) {
					theJob.IsAttachedScheduler = false;
					JobList.Remove(theJob);
					ret = true;
				}
			}
			if (ret)
				OnJobListChanged();
			return ret;
		}

		/// <summary>
		/// The caller must hold the JobList lock. The function recurses down the chain: removing A
		/// with B related to A and C related to B removes B, then C, and returns 2. ToArray
		/// snapshots the matches because removing from the list while enumerating it would throw.
		/// </summary>
		private int CleanupLinkedJob(SxsJob deletedJob)
		{
			int cleanupCount = 0;

			var jobsWaitCompleteParent = JobList.Where(theJob => theJob.State == SxsJobState.WaitLinkedJob && theJob.RelatedJob == deletedJob);
			if (!jobsWaitCompleteParent.Any())
				return cleanupCount;
			foreach (var job in jobsWaitCompleteParent.ToArray()) {
				job.IsAttachedScheduler = false;
				JobList.Remove(job);
				++cleanupCount;
				cleanupCount = cleanupCount + CleanupLinkedJob(job);
			}
			return cleanupCount;
		}

		/// <summary>
		/// Also called by the main loop about every 60 idle seconds. The count includes dependents
		/// removed through CleanupLinkedJob.
		/// </summary>
		public int CleanupProceedJobs()
		{
			int cleanupCount = 0;
			lock (JobList) {

				var jobsComplete = JobList.Where(theJob => theJob.IsDisposableJob);
				foreach (var job in jobsComplete.ToArray()) {
					job.IsAttachedScheduler = false;
					JobList.Remove(job);
					++cleanupCount;
					cleanupCount = cleanupCount + CleanupLinkedJob(job);
				}
			}
			if (cleanupCount > 0)
				OnJobListChanged();
			return cleanupCount;
		}

		/// <summary>
		/// Removes every job that is not active, not only the disposable ones, along with their
		/// waiting dependents.
		/// </summary>
		public int ForceCleanupProceedJobs()
		{
			int cleanupCount = 0;
			lock (JobList) {

				var proceedJobs = JobList.Where(theJob => !theJob.IsActiveJob);
				foreach (var job in proceedJobs.ToArray()) {
					job.IsAttachedScheduler = false;
					JobList.Remove(job);
					++cleanupCount;
					cleanupCount = cleanupCount + CleanupLinkedJob(job);
				}
			}
			if (cleanupCount > 0)
				OnJobListChanged();
			return cleanupCount;
		}

		/// <summary>
		/// An index outside the list throws ArgumentOutOfRangeException.
		/// </summary>
		public SxsJob GetJobFromIndex(int index)
		{
			return JobList[index];
		}

		public SxsJob GetJobFromId(uint id)
		{            
			return JobList.Where(theJob => theJob.Id == id).FirstOrDefault();
		}

		/// <summary>
		/// Candidates are due jobs (RunTime not in the future) in the four runnable states. They
		/// are ordered by ascending Priority value, then state descending, RunTime and QueuedTime.
		/// A job whose request token cannot be taken is skipped.
		/// </summary>
		protected SxsJob GetNextJobAndMarkAsProcessing()
		{
			SxsJob nextJob = null;
			lock (JobList) {
				var orderedJobs = from j in JobList
								  where (j.RunTime <= DateTime.Now && (j.State == SxsJobState.AsyncWaiting || j.State == SxsJobState.Queued
									  || j.State == SxsJobState.WaitForRetry || j.State == SxsJobState.RepeatQueued))
								  orderby j.Priority, j.State descending, j.RunTime, j.QueuedTime
								  select j;

				// orderedJobs is a deferred query, so each use below re-evaluates it under the
				// lock.
				if (!orderedJobs.Any())
					return null;


				// Async polls are tried first and need no free slot, because the job kept its slot
				// when the command was accepted.
				foreach (var job in orderedJobs.Where(j => j.State == SxsJobState.AsyncWaiting)) {
					if (job.GetRequestToken()) {
						nextJob = job;
						break;
					}
				}
                
				// Other jobs start only while a slot is free.
				if (nextJob == null && FreeJobCount > 0) {
					foreach (var job in orderedJobs.Where(j => j.State != SxsJobState.AsyncWaiting)) {
						if (job.GetRequestToken()) {
							nextJob = job;
							break;
						}
					}
				}
				if (nextJob == null)
					return null;

				switch (nextJob.State) {
					case SxsJobState.AsyncWaiting:
						nextJob.State = SxsJobState.AsyncQuery;
						break;

					case SxsJobState.RepeatQueued:
					case SxsJobState.Queued:
					case SxsJobState.WaitForRetry:
						nextJob.State = SxsJobState.Processing;
						Interlocked.Decrement(ref FreeJobCount);
						break;
				}
			}
			OnJobListChanged();
			return nextJob;
		}

		/// <summary>
		/// Runs the main loop on the calling thread and blocks until RunningFlag is cleared. A
		/// second caller returns at once.
		/// </summary>
		public void StartOnCurrentThread(int maxThreads)
		{
			//--- Both Miraria and Main Service controller request main() run scheduler.
			//---  So we should exit this function if another thread already called this function.
			lock (JobList) {
				if (RunningFlag)
					return;

				MaxJobCount = maxThreads;
				FreeJobCount = MaxJobCount;
				RunningFlag = true;
				MainLoopRunning = true;
			}
			SchedulerMain(null);
			return;
		}

		/// <summary>
		/// Returns false if already running. The current thread is passed so the loop thread copies
		/// its UI culture.
		/// </summary>
		public bool StartProcess(int maxThreads)
		{
			//--- Both Miraria and Main Service controller request main() run scheduler.
			//---  So we should exit this function if another thread already called this function.
			lock (JobList) {
				if (RunningFlag)
					return false;

				MaxJobCount = maxThreads;
				FreeJobCount = MaxJobCount;
				RunningFlag = true;
				MainLoopRunning = true;
			}
			ThreadPool.QueueUserWorkItem(SchedulerMain, Thread.CurrentThread);
			return RunningFlag;
		}

		/// <summary>
		/// Shifts free slots by the difference without waiting. With a max of 4 and 3 running (1
		/// free), setting 2 gives delta -2 and free -1, so no new non-async job starts until two
		/// complete.
		/// </summary>
		public int SetNumberOfThreads(int maxThreads)
		{
			int delta = maxThreads - MaxJobCount;
			if (delta != 0) {
				MaxJobCount = maxThreads;
				Interlocked.Add(ref FreeJobCount, delta);
			}
			return delta;
		}

		public int GetNumberOfThreads()
		{
			return MaxJobCount;
		}

		/// <summary>
		/// When a job is found, the loop dispatches it and loops again without waiting. Otherwise
		/// it waits up to 500 ms for a completion. The tick starts at 0, so the first timeout both
		/// wakes offline-paused jobs and runs cleanup.
		/// </summary>
		protected void SchedulerMain(Object state)
		{
			Thread.CurrentThread.Name = "MiraRia Scheduler Main";
			var caller = state as Thread;
			if (caller != null)
				Thread.CurrentThread.CurrentUICulture = caller.CurrentUICulture;
			while (RunningFlag) {

				SxsJob job = GetNextJobAndMarkAsProcessing();

				if (job != null) {
					job.Initialize();
					// A RetryLimit of -1 takes the scheduler's retry count.
					if (job.RetryLimit == -1)
						job.RetryLimit = CommunicationRetryCount;
					// Subscribed per dispatch and removed in OnJobComplete, so each run holds one
					// subscription.
					job.OnJobCompleteEvent += OnJobComplete;

					if (job.State == SxsJobState.AsyncQuery)
						NotifyJobStateChange(MirariaSchedulerEventCode.AsyncQuery, job);
					else
						NotifyJobStateChange(MirariaSchedulerEventCode.Requesting, job);
					ThreadPool.QueueUserWorkItem(job.JobMain, Thread.CurrentThread);
				}
				else {
					if (!AJobCompleteEvent.WaitOne(500)) {
						if (schedulerTick % 4 == 0)  //---  every 2sec
							WakeupSuspendedJobs();

						if (schedulerTick % 120 == 0) //--- every 60sec
							CleanupProceedJobs();

						schedulerTick++;
					}
				}
			}
			MainLoopRunning = false;
		}

		/// <summary>
		/// ToArray snapshots the OfflinePaused jobs before each Wakeup call can change their state.
		/// </summary>
		private void WakeupSuspendedJobs()
		{
			lock (JobList) {
				var susJobs = JobList.Where(theJob => theJob.State == SxsJobState.OfflinePaused).ToArray();
				foreach (var susJob in susJobs) {
					susJob.Wakeup();
				}
			}
		}

		/// <summary>
		/// Requeues jobs in WaitLinkedJob whose RelatedJob is the completed job.
		/// </summary>
		private int WakeupRelatedWaitingJobs(SxsJob completedJob)
		{
			int wokenUpJobs = 0;
			lock (JobList) {
				SxsJob[] waitingJobs = JobList.Where(job => job.State == SxsJobState.WaitLinkedJob && job.RelatedJob == completedJob).ToArray();
				foreach (var job in waitingJobs) {
					job.State = SxsJobState.Queued;
					++wokenUpJobs;
				}
			}
			return wokenUpJobs;
		}

		/// <summary>
		/// Group 0 means ungrouped. If any same-priority group member is not Complete, nothing
		/// wakes. Otherwise every waiting job at the next higher Priority value is queued. For
		/// example, completing priority 1 with waiting priorities 2, 2 and 3 queues both 2s and
		/// leaves the 3.
		/// </summary>
		private int WakeupGroupWaitingJobs(SxsJob complatedJob)
		{
			var targetGroup = complatedJob.JobGroup;
			if (targetGroup == 0)
				return 0;

			lock (JobList) {
				var groupedJobs = JobList.Where(job => job.JobGroup == targetGroup && job.State == SxsJobState.WaitGroupJob);
				if (!groupedJobs.Any())
					return 0;

				var waitForHigherJobs = JobList.Where(job => job.JobGroup == targetGroup && job.Priority == complatedJob.Priority &&
														job.State != SxsJobState.Complete);

				if (waitForHigherJobs.Any()) // if there is an incomplete job of the same priority...
					return 0;            // then this group jobes should wait until completing those jobs.

				var orderedWaitingJobs = from job in groupedJobs
										 where (job.Priority > complatedJob.Priority)
										 orderby job.Priority
										 select job;

				SxsJob firstJob = orderedWaitingJobs.FirstOrDefault();
				if (firstJob == null)
					return 0;

				int targetPriority = firstJob.Priority;

				int wokenUpJobs = 0;
				foreach (var job in orderedWaitingJobs) {
					if (targetPriority == job.Priority) {
						job.State = SxsJobState.Queued;
						++wokenUpJobs;
					}
				}

				return wokenUpJobs;
			}
		}

		/// <summary>
		/// The caller holds the lock. For each group in the batch, the scan covers the whole list,
		/// so earlier waiting members of the same group can be queued too.
		/// </summary>
		private int WakeupGroupFirstWaitingJobs(SxsJob[] newJobArr)
		{
			int wokenUpJobs = 0;

			var allTheGroups = from job in newJobArr
							   where job.JobGroup != 0
							   group job by job.JobGroup into g
							   select g;
			//---  WakeupGroupWaitingJobs              될 job이 존재한다면 할 수 있는 job 우선순위가 같은 모든 group waiting job을 queue로 status 변경
			//--- WakeupGroupFirstWaitingJobs         가장 낮은 우선순위의 waiting job만 queue로 상태 변경.
			//                                                    FirstjobWakeup 기능에 의해서 처음 번 queued job 처리 시에는 WakeupGroupWaitingJobs 기능에 의해서 비슷한 순위의 job을 처리함.
			foreach (var theGroup in allTheGroups) {
				ulong targetGroup = theGroup.Key;
				var groupedJobs = JobList.Where(job => job.JobGroup == targetGroup && job.State == SxsJobState.WaitGroupJob);
				if (!groupedJobs.Any())
					continue;

				var orderedJobs = from job in groupedJobs
								  orderby job.Priority
								  select job;

				SxsJob firstJob = orderedJobs.FirstOrDefault();
				if (firstJob == null)
					return 0;

				int targetPriority = firstJob.Priority;

				foreach (var job in orderedJobs) {
					if (targetPriority == job.Priority) {
						job.State = SxsJobState.Queued;
						++wokenUpJobs;
					}
				}
			}

			return wokenUpJobs;
		}

		/// <summary>
		/// Runs on the job's thread. A pending cancel overrides the reported result code as
		/// Canceled.
		/// </summary>
		private void OnJobComplete(Object sender, SxsJobEventArgs e)
		{
			bool anotherThread = true;
			int queryInterval = AsyncCommandQueryInterval;

			var mirariaJob = e.Job as MiraRiaJob;
			if (mirariaJob != null) {
				queryInterval = mirariaJob.GetAsyncInterval(queryInterval);
			}

			MiraRiaResultCode resultCode = e.ResultCode;
			if (e.Job.IsCancelPending)
				resultCode = MiraRiaResultCode.Canceled;

			switch (resultCode) {
				// The job is marked Complete and its waiters are released before a repeating job
				// is rescheduled, so listeners see Complete each cycle.
				case MiraRiaResultCode.OK:
				case MiraRiaResultCode.MultipleResult:
				case MiraRiaResultCode.CompleteAsyncCmd:
					e.Job.State = SxsJobState.Complete;
					NotifyJobStateChange(MirariaSchedulerEventCode.Complete, e.Job);
					WakeupRelatedWaitingJobs(e.Job);
					WakeupGroupWaitingJobs(e.Job);
					if (e.Job.RepeatInterval > 0 && !e.Job.IsCancelPending && !e.Job.IsPausePending) {
						e.Job.ErrorCount = 0;
						e.Job.RunTime = DateTime.Now.AddSeconds(e.Job.RepeatInterval);
						e.Job.State = SxsJobState.RepeatQueued;
					}
					break;

				// The job keeps its slot and is polled again after queryInterval milliseconds.
				// anotherThread is false so the slot is not returned.
				case MiraRiaResultCode.AcceptAsyncCmd:
				case MiraRiaResultCode.AsyncCmdInProgress:
					e.Job.State = SxsJobState.AsyncWaiting;
					e.Job.RunTime = DateTime.Now.AddMilliseconds(queryInterval);
					anotherThread = false;
					break;

				case MiraRiaResultCode.HttpUnauthorized:
					e.Job.State = SxsJobState.AuthFailed;
					NotifyJobStateChange(MirariaSchedulerEventCode.AuthFailed, e.Job);
					break;

				case MiraRiaResultCode.Canceled:
					if (e.Job.IsPausePending) {
						e.Job.State = SxsJobState.Pause;
						NotifyJobStateChange(MirariaSchedulerEventCode.Paused, e.Job);
					}
					else {
						e.Job.State = SxsJobState.Canceled;
						NotifyJobStateChange(MirariaSchedulerEventCode.Canceled, e.Job);
					}
					break;

				// With IgnoreNotSupportCommand set, these codes follow the success path; otherwise
				// they fall to the error handling.
				case MiraRiaResultCode.CmdNotSupport:
				case MiraRiaResultCode.CmdNotFound:
					if (e.Job.IgnoreNotSupportCommand) {
						//---  Complete the job with successfull
						e.Job.State = SxsJobState.Complete;
						NotifyJobStateChange(MirariaSchedulerEventCode.Complete, e.Job);
						WakeupRelatedWaitingJobs(e.Job);
						WakeupGroupWaitingJobs(e.Job);
						if (e.Job.RepeatInterval > 0 && !e.Job.IsCancelPending && !e.Job.IsPausePending) {
							e.Job.ErrorCount = 0;
							e.Job.RunTime = DateTime.Now.AddSeconds(e.Job.RepeatInterval);
							e.Job.State = SxsJobState.RepeatQueued;
						}
						break;
					}
					goto default;

				// A repeating job never becomes Failed. NoRouteToHost parks it as OfflinePaused,
				// and other errors retry regardless of RetryLimit. For a one-shot job with
				// RetryLimit 5, temporary errors 1 to 5 retry and the sixth fails.
				default:
					++e.Job.ErrorCount;
					if (e.Job.RepeatInterval > 0 && !e.Job.IsCancelPending && !e.Job.IsPausePending) {
						if (e.ResultCode == MiraRiaResultCode.NoRouteToHost) {
							e.Job.RunTime = DateTime.Now.AddSeconds(e.Job.RepeatInterval);
							e.Job.State = SxsJobState.OfflinePaused;
							NotifyJobStateChange(MirariaSchedulerEventCode.Failed, e.ResultCode, e.Job);
						}
						else {
							e.Job.RunTime = DateTime.Now.AddSeconds(CommunicationRetryInterval);
							e.Job.State = SxsJobState.WaitForRetry;
							NotifyJobStateChange(MirariaSchedulerEventCode.RetryQueued, e.ResultCode, e.Job);
						}
					}
					else if (((long) e.Job.ErrorCount) <= e.Job.RetryLimit && MiraRiaResultParser.IsTemporaryError(e.ResultCode) &&
							!e.Job.IsCancelPending) {
						e.Job.RunTime = DateTime.Now.AddSeconds(CommunicationRetryInterval);
						e.Job.State = SxsJobState.WaitForRetry;
						NotifyJobStateChange(MirariaSchedulerEventCode.RetryQueued, e.ResultCode, e.Job);
					}
					else if (e.Job.IsPausePending) {
						e.Job.State = SxsJobState.Pause;
						NotifyJobStateChange(MirariaSchedulerEventCode.Paused, e.Job);
					}
					else if (e.Job.IsCancelPending) {
						e.Job.State = SxsJobState.Canceled;
						NotifyJobStateChange(MirariaSchedulerEventCode.Canceled, e.Job);
					}
					else {
						e.Job.State = SxsJobState.Failed;
						NotifyJobStateChange(MirariaSchedulerEventCode.Failed, e.ResultCode, e.Job);
					}
					break;
			}

			// Drops the subscription added at dispatch, so a rerun does not call this method
			// twice.
			e.Job.OnJobCompleteEvent -= OnJobComplete;

			e.Job.ReleaseRequestToken();
			if (anotherThread) {
				// Freeing the slot and signaling the loop happen under the lock that Dispose takes
				// before disposing the event.
				lock (JobList) {
					Interlocked.Increment(ref FreeJobCount);
					AJobCompleteEvent.Set();
				}
			}
			OnJobListChanged();
		}

		/// <summary>
		/// Zeroing the threads first blocks new dispatch. With a max of 4 and 1 running, free goes
		/// from 3 to -1 and MaxJobCount to 0, so the wait ends when the running job's completion
		/// brings free back to 0.
		/// </summary>
		public bool StopProcess(bool waitShutdown)
		{
			if (!RunningFlag)
				return true;

			SetNumberOfThreads(0);
			CancelAllJobs();
			RunningFlag = false;

			if (waitShutdown) {
				while (FreeJobCount < MaxJobCount) {
					Thread.Sleep(500);
				}
			}
			return true;

		}

		/// <summary>
		/// Ids start at 1 and are unique across threads through Interlocked.
		/// </summary>
		public int GetNextJobId()
		{
			return Interlocked.Increment(ref JobSequencialCounter);
		}

		public event EventHandler OnJobListChangedEvent;

		/// <summary>
		/// The handler is copied to a local before the null check, so an unsubscribe on another
		/// thread cannot null it between check and call.
		/// </summary>
		protected virtual void OnJobListChanged()
		{
            EventHandler handler = OnJobListChangedEvent;
            if (handler != null)
                handler(this, null);
		}

		protected void NotifyJobStateChange(MirariaSchedulerEventCode subcode, SxsJob job)
		{
			OnJobStateChange(new MirariaSchedulerEventArgs(subcode, MiraRiaResultCode.None, job));
		}

		protected void NotifyJobStateChange(MirariaSchedulerEventCode subcode, MiraRiaResultCode rpcCode, SxsJob job)
		{
			OnJobStateChange(new MirariaSchedulerEventArgs(subcode, rpcCode, job));
		}

		public event EventHandler<MirariaSchedulerEventArgs> OnJobStateChangeEvent;

		protected virtual void OnJobStateChange(MirariaSchedulerEventArgs e)
		{
            EventHandler<MirariaSchedulerEventArgs> handler = OnJobStateChangeEvent;
            if (handler != null)
                handler(this, e);
		}

		/// <summary>
		/// Public locked wrapper around the recursive dependent removal.
		/// </summary>
		public int RemoveLinkedJobs(SxsJob job)
		{
			lock (JobList)
				return CleanupLinkedJob(job);
		}

		/// <summary>
		/// A processing job only gets a cancel request here; its final Canceled or Pause state
		/// arrives later through OnJobComplete. An AsyncWaiting job gives back its token and the
		/// slot it kept since dispatch.
		/// </summary>
		public bool CancelJob(SxsJob job)
		{
			bool cancelSuccess;
			if (!JobList.Contains(job))
				return false;

			if (job.IsProcessing) {
				cancelSuccess = job.Cancel();
				if (!cancelSuccess) {
					return false;
				}
			}
			else {

				if (job.State == SxsJobState.AsyncWaiting) {
					job.ReleaseRequestToken();
					Interlocked.Increment(ref FreeJobCount);
				}

				job.State = SxsJobState.Canceled;
				NotifyJobStateChange(MirariaSchedulerEventCode.Canceled, job);
			}

			lock (JobList) {
				CleanupLinkedJob(job);
			}
			OnJobListChanged();

			return true;
		}

		/// <summary>
		/// Active jobs are snapshotted under the lock and then canceled outside it, since CancelJob
		/// takes the lock itself. Jobs already detached by an earlier cleanup are skipped.
		/// </summary>
		public int CancelAllJobs()
		{
			int cancelSuccess = 0;

			SxsJob[] activeJobs;
			lock (JobList) {
				activeJobs =
					(from j in JobList where j.IsActiveJob orderby j.State descending select j)
						.ToArray();
			}
			foreach (var job in activeJobs) {
				if (job.IsAttachedScheduler && CancelJob(job)) {
					++cancelSuccess;
				}
			}

			return cancelSuccess;
		}
	}
}
