using System;
using System.Linq;  
using System.Collections.Generic;
using System.Threading;

namespace TelleVex.Scheduler
{
    /// <summary>
    /// Schedules SxsJob items: at most MaxJobCount jobs hold a free slot at once, while jobs in
    /// AsyncWaiting are polled without taking a slot. The JobList lock guards list membership and
    /// state changes made while picking jobs.
    /// </summary>
    public class SxsScheduler : IDisposable
    {
        public List<SxsJob> JobList;
        /// <summary>
        /// Counts down when a Queued, WaitForRetry or RepeatQueued job starts, and counts back up
        /// when a job finishes without going back to AsyncWaiting. It may go negative after
        /// SetNumberOfThreads lowers the limit while jobs are running.
        /// </summary>
        protected int FreeJobCount;         // 현재 동시에 처리가능한 작업수, 총 가용량은 MaxJobCount
        protected int MaxJobCount;          // 최대 동시 처리가능 작업수
        protected bool RunningFlag;         // 가동 상태
        protected volatile bool MainLoopRunning; // set from the start until the main loop has ended
        /// <summary>
        /// Read and incremented only through GetNextJobId, which keeps generated ids nonzero
        /// because zero means "assign one" in the Add methods.
        /// </summary>
        protected int JobSequencialCounter; // 새로운 Job Id 가 발급될 때마다 자동으로 +1 됨

        public int CommunicationRetryCount 
        { 
            get {return LocalCommunicationRetryCount;}
            set {LocalCommunicationRetryCount = value;}
        }
        public int CommunicationRetryInterval
        {
            get
            {
                return LocalCommunicationRetryInterval;
            }
            set
            {
                LocalCommunicationRetryInterval = value;
            }
        }

        public int AsyncCommandQueryInterval
        { 
            get { return LocalAsyncCommandQueryInterval; } 
            // The setter takes seconds but the getter returns milliseconds. For example, setting 5
            // stores 5000, and OnJobComplete passes that value to AddMilliseconds.
            set { LocalAsyncCommandQueryInterval = value * 1000; } 
        }

        private int LocalCommunicationRetryCount = 5;
        /// <summary>
        /// Interpreted as seconds, because it is passed to AddSeconds when a job is queued for
        /// retry.
        /// </summary>
        private int LocalCommunicationRetryInterval = 30;
        private int LocalAsyncCommandQueryInterval = 5000;

        uint schedulerTick;

        AutoResetEvent AJobCompleteEvent;


        //---------------------------------------
        public SxsScheduler()
        {
            JobList = new List<SxsJob>();

            FreeJobCount = 0;
            MaxJobCount = 0;
            RunningFlag = false;
            JobSequencialCounter = 0;

            // Created signalled, so the first WaitOne in the main loop returns at once rather than
            // waiting the full 500 ms.
            AJobCompleteEvent = new AutoResetEvent(true);
        }


        //---------------------------------------
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops the loop and cancels jobs, and waits for the loop to end, before the event
                // is disposed, because OnJobComplete calls Set on this event and the main loop
                // waits on it.
                StopProcess(true);
                while (MainLoopRunning)
                {
                    Thread.Sleep(100);
                }
                lock (JobList)
                {
                    AJobCompleteEvent.Dispose();
                }
            }
        }

        //---------------------------------------
        public void Dispose()
        {
            Dispose(true);
        }



        //---------------------------------------
        #region Job 리스트 관리 
        /// <summary>
        /// 새로운 Job을 작업 Queue 에 등록합니다.
        /// </summary>
        /// <param name="newJob"></param>
        public uint AddNewJob(SxsJob newJob)
        {
            lock (this.JobList)
            {
                // An Id of 0 means the caller did not choose one. An Id that is not zero is kept
                // as given and is not checked against existing ids.
                if (newJob.Id == 0)
                {
                    // 작업 ID 가 0 인 경우 자동으로 새 Job ID 를 할당합니다
                    newJob.Id = (uint)GetNextJobId();
                }
                this.JobList.Add(newJob);
                newJob.IsAttachedScheduler = true;
            }
            OnJobListChanged();
            return newJob.Id;
        }

        /// <summary>
        /// Each job after the first is linked to the job before it through SetRelatedJob. Jobs left
        /// in WaitLinkedJob are queued only when their predecessor completes, and they are removed
        /// when it is cleaned up or canceled.
        /// </summary>
        public int AddChainedNewJobs(SxsJob[] newJobArr)
        {
            int rval = 0;
            lock (this.JobList)
            {
                SxsJob lastJob = null;

                foreach (SxsJob newJob in newJobArr)
                {
                    if (newJob.Id == 0)
                    {
                        // 작업 ID 가 0 인 경우 자동으로 새 Job ID 를 할당합니다
                        newJob.Id = (uint)GetNextJobId();
                    }
                    if (lastJob != null)
                    {
                        newJob.SetRelatedJob(lastJob);
                    }
                    lastJob = newJob;
                    this.JobList.Add(newJob);
                    newJob.IsAttachedScheduler = true;
                    rval++;
                }

                // Runs inside the lock because it changes the state of jobs already in JobList,
                // not only the new ones.
                WakeupGroupFirstWaitingJobs(newJobArr);
            }
            OnJobListChanged();
            return rval;
        }

        public int AddNewJobRange(SxsJob[] newJobArr)
        {
            int rval = 0;
            lock (this.JobList)
            {
                foreach (SxsJob newJob in newJobArr)
                {
                    if (newJob.Id == 0)
                    {
                        // 작업 ID 가 0 인 경우 자동으로 새 Job ID 를 할당합니다
                        newJob.Id = (uint)GetNextJobId();
                    }
                    this.JobList.Add(newJob);
                    newJob.IsAttachedScheduler = true;
                    rval++;
                }

                WakeupGroupFirstWaitingJobs(newJobArr);
            }
            OnJobListChanged();
            return rval;
        }

        /// <summary>
        /// 등록된 작업 중 Id가 jobId 인 작업을 삭제합니다.
        /// </summary>
        /// <param name="jobId">작업 id</param>
        /// <returns>true - 성공, false - 처리 실패 (id 못찾음)</returns>
        public bool RemoveJob(uint jobId)
        {
            bool result = false;

            lock (this.JobList)
            {
                SxsJob sxsJob = JobList.Where(theJob => theJob.Id == jobId).FirstOrDefault();

                if (sxsJob != null)
                {
                    sxsJob.IsAttachedScheduler = false;

                    this.JobList.Remove(sxsJob);
                    result = true;
                }
            }
            if (result)
            {
                OnJobListChanged();
            }
            return result;
        }

        /// <summary>
        /// The caller must hold the JobList lock. The method recursively removes every job waiting
        /// on deletedJob, then the jobs waiting on those, and returns the total removed. For a
        /// chain A to B to C with B and C waiting, deleting A returns 2.
        /// </summary>
        private int CleanupLinkedJob(SxsJob deletedJob)
        {
            int rval = 0;
            // 종속 작업수행을 위해 대기 중인 작업목록, 없으면 리턴
            var waitLinkedJobs = JobList.Where(theJob=>(theJob.State == SxsJobState.WaitLinkedJob) && theJob.RelatedJob == deletedJob);
            if (!waitLinkedJobs.Any())
            {
                return rval;
            }
            // 대기 중인 작업들을 리스트에서 삭제
            foreach (SxsJob job in waitLinkedJobs.ToArray())
            {
                job.IsAttachedScheduler = false;
                JobList.Remove(job);
                rval++;
                // 종속 작업수행을 위해 대기하는 작업들도 삭제 (재귀호출)
                rval += CleanupLinkedJob(job);
            }
            return rval;
        }


        /// <summary>
        /// 처리가 완료된 SxsJob 을 자동으로 JobList 에서 삭제합니다.
        /// </summary>
        public int CleanupProceedJobs()
        {
            int rval = 0;
            lock (this.JobList)
            {
                // Which states count as disposable is decided by SxsJob.IsDisposableJob. Removing
                // a job also removes the linked jobs still waiting on it.
                var deleteJobList = JobList.Where(theJob => theJob.IsDisposableJob);
                foreach (SxsJob job in deleteJobList.ToArray())
                {
                    job.IsAttachedScheduler = false;
                    JobList.Remove(job);
                    rval++;

                    rval += CleanupLinkedJob(job);
                }
            }
            if (rval > 0)
                OnJobListChanged();

            return rval;
        }

        /// <summary>
        /// 처리가 완료되었거나 실패한 Job 뿐만 아니라 대기 중인 Job까지 모두 삭제합니다.
        /// </summary>
        public int ForceCleanupProceedJobs()
        {
            int rval = 0;
            lock (this.JobList)
            {
                // Also removes inactive jobs that have not finished, together with any jobs still
                // waiting on them through a link.
                var deleteJobList = JobList.Where(theJob => theJob.IsActiveJob == false);
                foreach (SxsJob job in deleteJobList.ToArray())
                {
                    job.IsAttachedScheduler = false;
                    JobList.Remove(job);
                    rval++;

                    rval += CleanupLinkedJob(job);
                }
            }
            if (rval > 0)
                OnJobListChanged();

            return rval;
        }

        /// <summary>
        /// 인덱스가 index 인 SxsJob 을 반환
        /// </summary>
        public SxsJob GetJobFromIndex(int index)
        {
            // Reads without taking the lock and throws if the index is out of range.
            return JobList[index];
        }

        /// <summary>
        /// Id가 id 인 SxsJob 을 반환
        /// </summary>
        public SxsJob GetJobFromId(uint id)
        {
            lock (JobList)
            {
                return JobList.Where(theJob => theJob.Id == id).FirstOrDefault();
            }
        }


        /// <summary>
        /// 가장 우선순위가 높은 Job 을 반환, 단, 리스트에서 삭제하지는 않음. 
        /// Job 이 존재하지만 모두 Busy 일 경우, 또는 리스트에 Job 이 없는 경우 널 리턴
        /// </summary>
        protected SxsJob GetNextJobAndMarkAsProcessing()
        {
            SxsJob selectedJob = null;

            lock (this.JobList)
            {
                // 실행 가능한 작업을 Priority 가 높은 것부터, 생성 시간이 빠른 순으로 검색 ...

                var candidateJobs = this.JobList.Where(j =>
                        j.RunTime <= DateTime.Now && 
                        (
                            j.State == SxsJobState.AsyncWaiting
                            || j.State == SxsJobState.Queued
                            || j.State == SxsJobState.WaitForRetry
                            || j.State == SxsJobState.RepeatQueued
                        )
                    )
                    .OrderBy(j => j.Priority)       // Priority 가 낮은 (우선순위가 높음) 순서대로
                    .ThenByDescending(j => j.State) // 동일 우선순위일 경우 작업의 상태값 역순으로 (State는 정렬 우선순위와 반대임으로 Descending 으로 정렬, 큰 값이 우선 순위가 높음)
                    .ThenBy(j => j.RunTime)         // 파이프라인 처리를 보장하기 위해 1차로 예약된 시간 기준으로 정렬
                    .ThenBy(j => j.QueuedTime);     // 처리 예약된 배치작업이 많을 경우 생성 빠른순
                

                if (candidateJobs.Any() == false)
                {
                    return null;
                }

                // Async polls are tried first and need no free slot, so a job already accepted by
                // a device can always be polled even when every slot is busy.
                var asyncWaitingJobs = candidateJobs.Where(j => j.State == SxsJobState.AsyncWaiting);
                foreach (SxsJob job in asyncWaitingJobs)
                {
                    // A false result means the job's token is already held, so the next candidate
                    // is tried.
                    if (job.GetRequestToken() == true)
                    {
                        selectedJob = job;
                        break;
                    }
                }

                // Only jobs that are not polling need a slot, so this branch is skipped when
                // FreeJobCount is 0 or below.
                if (selectedJob == null && FreeJobCount > 0)
                {
                    var queuedJobs = candidateJobs.Where(j => j.State != SxsJobState.AsyncWaiting);
                    foreach (var job in queuedJobs.ToArray())
                    {
                        if (job.State != SxsJobState.AsyncWaiting)
                        {
                            if (job.GetRequestToken())
                            {
                                selectedJob = job;
                                break;
                            }
                        }
                    }
                }

                if (selectedJob == null)
                {
                    return null;
                }

                //---------------------------------------------------
                switch (selectedJob.State)
                {
                    case SxsJobState.AsyncWaiting:
                        selectedJob.State = SxsJobState.AsyncQuery;
                        break;

                    case SxsJobState.RepeatQueued:
                    case SxsJobState.Queued:
                    case SxsJobState.WaitForRetry:
                        selectedJob.State = SxsJobState.Processing;
                        Interlocked.Decrement(ref FreeJobCount);
                        break;

                }
                //---------------------------------------------------
            }
            OnJobListChanged();

            return selectedJob;
        }

        #endregion

       

        //---------------------------------------
        #region 스케쥴러 시작 및 중단

        /// <summary>
        /// 현재 쓰레드에서 스케줄러 메인 함수를 실행합니다. 메인 함수는 루프를 돌며 요청 대기 중인 Job 이 있는 경우
        /// Job 처리를 개시합니다.
        /// </summary>
        /// <param name="maxThreads">최대 동시처리 Job수</param>
        public void StartOnCurrentThread(int maxThreads)
        {
            // The check and the start are one step, so that of two threads starting at once only
            // one runs the loop.
            lock (JobList)
            {
                if (RunningFlag)
                {
                    return;
                }
                // The same slot setup as StartProcess, except that this call blocks the calling thread
                // until RunningFlag becomes false.
                MaxJobCount = maxThreads;
                FreeJobCount = MaxJobCount;
                RunningFlag = true;
                MainLoopRunning = true;
            }

            SchedulerMain(null);
        }
        /// <summary>
        /// 스케줄러 작동을 개시합니다.
        /// </summary>
        /// <param name="maxThreads">최대 동시처리 Job수</param>
        /// <returns> true 새로 개시됨, false 이미 실행 중 이었음</returns>
        public bool StartProcess(int maxThreads)
        {
            lock (JobList)
            {
                if (RunningFlag)
                {
                    return false;
                }
                MaxJobCount = maxThreads;
                FreeJobCount = MaxJobCount;
                RunningFlag = true;
                MainLoopRunning = true;
            }

            // The current thread is passed in so the loop can copy its UI culture.
            ThreadPool.QueueUserWorkItem(SchedulerMain, Thread.CurrentThread);

            return RunningFlag;
        }


        /// <summary>
        /// 동시 실행 가능한 작업 수를 변경 합니다. 
        /// </summary>
        /// <param name="maxThreads">변경하고자 하는 값</param>
        /// <returns>변경 전 값과의 차이</returns>
        public int SetNumberOfThreads(int maxThreads)
        {
            // Running jobs are not stopped. Lowering the limit by 2 while every slot is busy makes
            // FreeJobCount -2, so no new job starts until two finish.
            int diff = maxThreads - MaxJobCount;

            if (diff != 0)
            {
                MaxJobCount = maxThreads;
                Interlocked.Add(ref FreeJobCount, diff);
            }
            return diff;
        }

        /// <summary>
        /// 작업 스레드 최대 수 변수 값을 리턴 합니다.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfThreads()
        {
            return MaxJobCount;
        }

        /// <summary>
        /// 스케줄러 메인 루프
        /// </summary>
        protected void SchedulerMain(Object state)
        {
            SxsJob.NameCurrentThread("MiraRia Scheduler Main");
            var mainThread = state as Thread;
            if (mainThread != null)
            {
                Thread.CurrentThread.CurrentUICulture = mainThread.CurrentUICulture;
            }
            while (RunningFlag)
            {
                SxsJob nextJob = GetNextJobAndMarkAsProcessing();
                if (nextJob != null)
                {
                    // The retry limit is resolved here, when the job starts, so -1 picks up the
                    // CommunicationRetryCount in effect at that moment.
                    nextJob.Initialize();

                    if (nextJob.RetryLimit == -1)       //재시도 횟수를 값이 설정되지 않았다면 전역설정값으로 대치
                    {
                        nextJob.RetryLimit = CommunicationRetryCount;
                    }
                    // Subscribed on every dispatch and removed in OnJobComplete, so each run
                    // raises exactly one completion callback to the scheduler.
                    nextJob.OnJobCompleteEvent += OnJobComplete;
                    if (nextJob.State == SxsJobState.AsyncQuery)
                    {
                        NotifyJobStateChange(MirariaSchedulerEventCode.AsyncQuery, nextJob);
                    }
                    else
                    {
                        NotifyJobStateChange(MirariaSchedulerEventCode.Requesting, nextJob);
                    }
                    ThreadPool.QueueUserWorkItem(nextJob.JobMain, Thread.CurrentThread);
                }
                else
                {
                    // The loop wakes when a slot is freed or after 500 ms. Only timeouts advance
                    // schedulerTick, so with no completions the paused-job wakeup runs about every
                    // 2 s and the cleanup about every 60 s. Both run on the first timeout, when
                    // the tick is 0.
                    if (AJobCompleteEvent.WaitOne(500) == false)
                    {
                        //대기 시간 초과 4회마다 오프라인 일시정지된 작업을 깨움
                        if (schedulerTick % 4 == 0)
                        {
                            WakeupSuspendedJobs();
                        }
                        //대기 시간 초과 120회마다 처리 완료된 작업 삭제
                        if (schedulerTick % 120 == 0)
                        {
                            CleanupProceedJobs();
                        }
                        schedulerTick++;
                    }
                }
            }//while(RunningFlag)
            MainLoopRunning = false;
        }


        private void WakeupSuspendedJobs()
        {
            lock (JobList)
            {
                foreach (SxsJob theJob in JobList.Where(theJob => theJob.State == SxsJobState.OfflinePaused).ToArray())
                {
                    theJob.Wakeup();
                }
            }                   
        }

        /// <summary>
        /// Moves to Queued every job waiting on completedJob through a chain link. Jobs linked
        /// further down the chain stay waiting until their own predecessor completes.
        /// </summary>
        private int WakeupRelatedWaitingJobs(SxsJob completedJob)
        {
            int wokeupCount = 0;
            lock (JobList)
            {
                var waitLinkedJobs = JobList.Where(job => job.State == SxsJobState.WaitLinkedJob && job.RelatedJob == completedJob);
                foreach (var job in waitLinkedJobs.ToArray())
                {
                    job.State = SxsJobState.Queued;
                    wokeupCount++;
                }
            }
            return wokeupCount;
        }

        /// <summary>
        /// Group 0 means no group. The next priority tier of a group is released only when no other
        /// job of the completed job's priority in that group is still incomplete, and only the jobs
        /// with the smallest priority number above it are queued. This method reads JobList under
        /// its lock.
        /// </summary>
        private int WakeupGroupWaitingJobs(SxsJob complatedJob)
        {
            ulong group = complatedJob.JobGroup;
            if (group == 0)
            {
                return 0;
            }

            int wokeupCount = 0;
            lock (JobList)
            {
                var waitGroupJobs = JobList.Where(job => job.JobGroup == group && (job.State == SxsJobState.WaitGroupJob));

                if (waitGroupJobs.Any() == false)
                {
                    return wokeupCount;
                }

                // 남아 있는 동일 우선 순위 작업이 있는지 확인함, 남아 있다면 다음 우선 순위를 깨우지 않음
                var samePriorityJobs = JobList.Where(job => job.JobGroup == group && job.Priority == complatedJob.Priority && job.State != SxsJobState.Complete);

                if (samePriorityJobs.Any())
                    return wokeupCount;


                // 동일 그룹의 대기 중인 작업 중 (우선순위는 낮은 숫자가 높다, 따라서 숫자가 높은 쪽이 우선순위가 낮음)
                // (1) Priority 숫자가 complatedJob보다 큰 작업들을 선택한 후
                // (2) 그 중 Priority 숫자가 가장 작은 작업들을 깨움
                var candidateJobs = waitGroupJobs.Where(job=>job.Priority > complatedJob.Priority).OrderBy(job => job.Priority);

                var selectedJob =candidateJobs.FirstOrDefault();
                if(selectedJob == null)
                    return wokeupCount;

                int priority = selectedJob.Priority;

                foreach (var selectedjob in candidateJobs)
                {
                    if (priority == selectedjob.Priority)
                    {
                        selectedjob.State = SxsJobState.Queued;
                        wokeupCount++;
                    }
                }
            }
            return wokeupCount;
        }

        /// <summary>
        /// 새로 등록된 작업들의 그룹마다 대기 중인 작업 중 우선순위가 가장 높은 작업들을 깨웁니다.
        /// </summary>
        /// <param name="requestJobArr"></param>
        /// <returns></returns>
        private int WakeupGroupFirstWaitingJobs(SxsJob[] requestJobArr)
        {
            // The caller must hold the JobList lock. For each group in the new jobs, this queues
            // the waiting jobs with the smallest priority number. A group with no waiting jobs is
            // passed over.
            int wokeupCount = 0;
            var groups = requestJobArr.Where(job => job.JobGroup != 0).GroupBy(job => job.JobGroup);

            foreach (var g in groups)
            {
                ulong group = g.Key;
                var waitGroupJobs = JobList.Where(job => job.JobGroup == group && (job.State == SxsJobState.WaitGroupJob));

                if (waitGroupJobs.Any() == false)
                {
                    continue;
                }

                // 동일 그룹에서 Priority 숫자가 낮은 작업이 우선 순위가 높음
                var candidateJobs = waitGroupJobs.OrderBy(job => job.Priority);

                var selectedJob = candidateJobs.FirstOrDefault();
                if (selectedJob == null)
                {
                    return 0;
                }
                int priority = selectedJob.Priority;

                // TakeWhile relies on the OrderBy above, so only the leading run of equal priority
                // is woken.
                var selectedJobs = candidateJobs.TakeWhile(job => priority == job.Priority);

                foreach (SxsJob job in selectedJobs)
                {
                    job.State = SxsJobState.Queued;
                    wokeupCount++;
                }
            }
            return wokeupCount;
        }


        /// <summary>
        /// 작업이 종료되었을 때 발생하는 OnJobComplete 이벤트 핸들러
        /// 작업의 완료된 결과 상태에 따라서 작업 완료, 작업 재시도 등의 처리를 합니다.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnJobComplete(Object sender, SxsJobEventArgs e)
        {
            bool bFreeThread = true;
            int asyncInterval = this.AsyncCommandQueryInterval;
            if (e.Job is MiraRiaJob)
            {
                // The MiraRiaJob subtype can override the polling delay, and the scheduler-wide
                // milliseconds value is passed in as the default.
                asyncInterval = ((MiraRiaJob)e.Job).GetAsyncInterval(asyncInterval);
            }

            MiraRiaResultCode rpcCode = e.ResultCode;
            if(e.Job.IsCancelPending)
            {
                // 처리 중 Cancel 이 요청된 작업은 Cancel Code 를 OnJobComplete 으로 받을 수도 있고 OK를 받을 수도 있음
                rpcCode = MiraRiaResultCode.Canceled;
            }
            switch (rpcCode)
            {
                case MiraRiaResultCode.OK:
                case MiraRiaResultCode.CompleteAsyncCmd:
                case MiraRiaResultCode.MultipleResult:
                    e.Job.State = SxsJobState.Complete;
                    NotifyJobStateChange(MirariaSchedulerEventCode.Complete, e.Job);
                    WakeupRelatedWaitingJobs(e.Job);
                    WakeupGroupWaitingJobs(e.Job);
                    // A repeating job stays in JobList and runs again RepeatInterval seconds after
                    // this completion. The Complete notification and the wakeups of linked and
                    // group jobs above still run on every repeat.
                    if (e.Job.RepeatInterval > 0 && !e.Job.IsCancelPending && !e.Job.IsPausePending)
                    {
                        e.Job.ErrorCount = 0;
                        e.Job.RunTime = DateTime.Now.AddSeconds(e.Job.RepeatInterval);
                        e.Job.State = SxsJobState.RepeatQueued;
                    }
                    break;

                case MiraRiaResultCode.AcceptAsyncCmd:
                case MiraRiaResultCode.AsyncCmdInProgress:
                    // The job keeps its slot while the device works. bFreeThread stays false, so
                    // the slot is not returned and the job is later polled through the AsyncQuery
                    // path.
                    e.Job.State = SxsJobState.AsyncWaiting;
                    e.Job.RunTime = DateTime.Now.AddMilliseconds(asyncInterval);
                    bFreeThread = false;
                    break;

                case MiraRiaResultCode.HttpUnauthorized:
                    e.Job.State = SxsJobState.AuthFailed;
                    NotifyJobStateChange(MirariaSchedulerEventCode.AuthFailed, e.Job);
                    break;

                case MiraRiaResultCode.Canceled:
                    if (e.Job.IsPausePending)
                    {
                        e.Job.State = SxsJobState.Pause;
                        NotifyJobStateChange(MirariaSchedulerEventCode.Paused, e.Job);
                    }
                    else
                    {
                        e.Job.State = SxsJobState.Canceled;
                        NotifyJobStateChange(MirariaSchedulerEventCode.Canceled, e.Job);
                    }
                    break;

                case MiraRiaResultCode.CmdNotFound:
                case MiraRiaResultCode.CmdNotSupport:
                    if (e.Job.IgnoreNotSupportCommand)
                        goto case MiraRiaResultCode.OK;

                    e.Job.ErrorCount++;
                    if (e.Job.RepeatInterval != 0 && e.Job.IsCancelPending == false &&  e.Job.IsPausePending == false) 
                    {
                        // This branch is only reached for CmdNotFound or CmdNotSupport, so the
                        // comparison uses e.ResultCode and not the remapped rpcCode.
                        if(e.ResultCode == MiraRiaResultCode.NoRouteToHost)
                        {
                            e.Job.RunTime = DateTime.Now.AddSeconds(e.Job.RepeatInterval);
                            e.Job.State = SxsJobState.OfflinePaused;
                            NotifyJobStateChange(MirariaSchedulerEventCode.Failed, e.ResultCode, e.Job);
                        }else
                        {
                            e.Job.RunTime = DateTime.Now.AddSeconds(CommunicationRetryInterval);
                            e.Job.State = SxsJobState.WaitForRetry;
                            NotifyJobStateChange(MirariaSchedulerEventCode.RetryQueued, e.ResultCode, e.Job);
                        }
                    }
                    else if (e.Job.ErrorCount <= e.Job.RetryLimit && MiraRiaResultParser.IsTemporaryError(e.ResultCode) && ! e.Job.IsCancelPending)
                    {
                        e.Job.RunTime = DateTime.Now.AddSeconds(CommunicationRetryInterval);
                        e.Job.State = SxsJobState.WaitForRetry;
                        NotifyJobStateChange(MirariaSchedulerEventCode.RetryQueued, e.ResultCode, e.Job);
                    }
                    else if (e.Job.IsPausePending)
                    {
                        e.Job.State = SxsJobState.Pause;
                        NotifyJobStateChange(MirariaSchedulerEventCode.Paused, e.Job);
                    }
                    else if (e.Job.IsCancelPending)
                    {
                        e.Job.State = SxsJobState.Canceled;
                        NotifyJobStateChange(MirariaSchedulerEventCode.Canceled, e.Job);
                    }
                    else
                    {
                        e.Job.State = SxsJobState.Failed;
                        NotifyJobStateChange(MirariaSchedulerEventCode.Failed, e.ResultCode, e.Job);
                    }
                    break;
                default:
                    e.Job.ErrorCount++;
                    // A repeating job never reaches Failed here. An unreachable host parks it as
                    // OfflinePaused until the periodic wakeup, and any other error retries after
                    // CommunicationRetryInterval seconds with no limit.
                    if (e.Job.RepeatInterval != 0 && e.Job.IsCancelPending == false &&  e.Job.IsPausePending == false)
                    {
                        if(e.ResultCode == MiraRiaResultCode.NoRouteToHost)
                        {
                            e.Job.RunTime = DateTime.Now.AddSeconds(e.Job.RepeatInterval);
                            e.Job.State = SxsJobState.OfflinePaused;
                            NotifyJobStateChange(MirariaSchedulerEventCode.Failed, e.ResultCode, e.Job);
                        }else
                        {
                            e.Job.RunTime = DateTime.Now.AddSeconds(CommunicationRetryInterval);
                            e.Job.State = SxsJobState.WaitForRetry;
                            NotifyJobStateChange(MirariaSchedulerEventCode.RetryQueued, e.ResultCode, e.Job);
                        }
                    }
                    else if ((e.Job.ErrorCount <= e.Job.RetryLimit) && MiraRiaResultParser.IsTemporaryError(e.ResultCode) && ! e.Job.IsCancelPending)
                    {
                        e.Job.RunTime = DateTime.Now.AddSeconds(CommunicationRetryInterval);
                        e.Job.State = SxsJobState.WaitForRetry;
                        NotifyJobStateChange(MirariaSchedulerEventCode.RetryQueued, e.ResultCode, e.Job);
                    }
                    else if (e.Job.IsPausePending)
                    {
                        e.Job.State = SxsJobState.Pause;
                        NotifyJobStateChange(MirariaSchedulerEventCode.Paused, e.Job);
                    }
                    else if (e.Job.IsCancelPending)
                    {
                        e.Job.State = SxsJobState.Canceled;
                        NotifyJobStateChange(MirariaSchedulerEventCode.Canceled, e.Job);
                    }
                    else
                    {
                        e.Job.State = SxsJobState.Failed;
                        NotifyJobStateChange(MirariaSchedulerEventCode.Failed, e.ResultCode, e.Job);
                    }
                    break;
            }
            e.Job.OnJobCompleteEvent -= OnJobComplete;
            // The token is released after the state is set, so no other pick can take the job in a
            // stale state.
            e.Job.ReleaseRequestToken();


            if (bFreeThread)
            {
                // This returns a slot whenever the job did not go into async waiting, whether it
                // completed, failed or is waiting to retry. Dispose takes the same lock, so it
                // waits for the Set of the slot that StopProcess saw returned.
                lock (JobList)
                {
                    Interlocked.Increment(ref FreeJobCount);
                    AJobCompleteEvent.Set();
                }

            }
            OnJobListChanged();
        }


        /// <summary>
        /// 스케줄러 쓰레드를 중단시킵니다. 다시 동작 시키려면 다시 StartProcess 함수를 호출 하십시요.
        /// </summary>
        /// <param name="waitShutdown">true 이면 처리 중인 작업이 모두 끝날 때까지 대기함</param>
        /// <returns></returns>
        public bool StopProcess(bool waitShutdown)
        {
            if (RunningFlag == false)
            {
                return true;
            }

            // Sets the limit to 0 before cancelling, so no new job can take a slot while
            // cancellation runs.
            SetNumberOfThreads(0);
            CancelAllJobs();
            RunningFlag = false;

            if(waitShutdown)
            {
                // Because the limit was set to 0, this waits until FreeJobCount has climbed back
                // from below 0, that is until every running job has returned its slot.
                while (FreeJobCount < MaxJobCount)
                {
                    Thread.Sleep(500);
                }
            }
            return true;
        }
        #endregion

        //---------------------------------------
        #region Utilities;

        /// <summary>
        /// 생성된 작업에 부여할 유니크한 Id 를 생성 하여 리턴합니다.
        /// </summary>
        /// <returns></returns>
        public int GetNextJobId()
        {
            // The incremented value is read again without atomicity, so two concurrent callers can
            // both get the same value.
            Interlocked.Increment(ref JobSequencialCounter);
            return JobSequencialCounter;
        }
        #endregion

        #region 상태변경 알림 & 이벤트핸들러 등록

        /// <summary>
        /// SxsScheduler 에 등록된 Job 목록이 변경되었을 때 발생합니다.
        /// </summary>
        public event EventHandler OnJobListChangedEvent;
        protected virtual void OnJobListChanged()
        {
            EventHandler eventHandler = this.OnJobListChangedEvent;
            if (eventHandler != null)
            {
                eventHandler(this, null);
            }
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
            EventHandler<MirariaSchedulerEventArgs> eventHandler = OnJobStateChangeEvent;
            if (eventHandler != null)
            {
                eventHandler(this, e);
            }
        }

        #endregion 

        #region 작업 및 그룹 예외처리용 함수

        public int RemoveLinkedJobs(SxsJob job)
        {
            lock (JobList)
            {
                return CleanupLinkedJob(job);
            }
        }

        public bool CancelJob(SxsJob job)
        {
            // Membership is checked without the JobList lock.
            if (JobList.Contains(job) == false)
                return false;

            if(job.IsProcessing)
            {
                if(job.Cancel() == false)
                {
                    return false;
                }
            }
            else
            {
                // A job in AsyncWaiting holds a slot without running, so cancelling it must
                // release both the token and the slot here.
                if (job.State == SxsJobState.AsyncWaiting)
                {
                    job.ReleaseRequestToken();
                    Interlocked.Increment(ref FreeJobCount);
                }
                job.State = SxsJobState.Canceled;
                NotifyJobStateChange(MirariaSchedulerEventCode.Canceled, job);
            }

            lock (JobList)
            {
                CleanupLinkedJob(job);
            }

            OnJobListChanged();

            return true;
        }

        public int CancelAllJobs()
        {
            int result = 0;
            SxsJob[] activeJobs;

            lock(JobList)
            {
                // The highest State values are cancelled first, and the array is a copy so that
                // cancellation can change JobList safely.
                activeJobs = JobList.Where(j => j.IsActiveJob)
                                    .OrderByDescending(j => j.State)        // State 값의 역순으로 정렬함
                                    .ToArray();                             // 취소 처리 중 다른 쓰레드 개입시 충돌을 피하기 위해 Copy 해 둠
            }
            foreach(SxsJob job in activeJobs)
            {
                // Skips jobs already removed from JobList by an earlier cancellation in this loop,
                // such as linked jobs cleaned up with their predecessor.
                if( job.IsAttachedScheduler && CancelJob(job))
                {
                    result++;
                }
            }
            return result;
        }
        #endregion 
    }

    public class MirariaSchedulerEventArgs : EventArgs
    {
        public MirariaSchedulerEventCode Code;
        public SxsJob Job = null;
        public MiraRiaResultCode MiraRiaCode = MiraRiaResultCode.None;

        public MirariaSchedulerEventArgs(MirariaSchedulerEventCode code, MiraRiaResultCode rpcCode, SxsJob job)
        {
            Code = code;
            Job = job;
            MiraRiaCode = rpcCode;
        }
    }
}
