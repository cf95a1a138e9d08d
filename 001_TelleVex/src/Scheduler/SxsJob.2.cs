using System;
using System.Diagnostics;

namespace TelleVex.Scheduler
{
    #region delegate & args

    //! EventArgs
    public class SxsJobEventArgs : EventArgs
    {
        private MiraRiaResultCode ResultCodeIn;
        private SxsJob sxsJobIn;

        public SxsJobEventArgs(MiraRiaResultCode result, SxsJob mirariaJob)
        {
            ResultCodeIn = result;
            sxsJobIn = mirariaJob;
        }

        public MiraRiaResultCode ResultCode
        {
            get { return ResultCodeIn; }
        }

        public SxsJob Job
        {
            get { return sxsJobIn; }
        }
    }

    public class SxsStartEventArgs : EventArgs
    {
        private SxsJob sxsJobIn;
        public SxsStartEventArgs(SxsJob sxsJob)
        {
            sxsJobIn = sxsJob;
        }

        public SxsJob Job
        {
            get { return sxsJobIn; }
        }
    }

    public class SxsJobProgressUpdateEventArgs : EventArgs
    {
        private String strProgress;
        private SxsJob sxsJobIn;

        public SxsJobProgressUpdateEventArgs(String s, SxsJob sxsJob)
        {
            strProgress = s;
            sxsJobIn = sxsJob;
        }
        public String Message
        {
            get { return strProgress; }
        }

        public SxsJob Job
        {
            get { return sxsJobIn; }
        }
    }

    #endregion

    public class SxsJob
    {
        // Uniq Job ID
        public UInt32 Id;
        public int PoolId;

        // Attributes
        public int Priority;
        public Boolean IsSystemJob;
        public DateTime RunTime;
        public UInt32 RepeatInterval;

        // time stamps
        public DateTime QueuedTime;
        public DateTime LastStateChangeTime;

        // Retry control 
        public int RetryLimit;      // 0 = no retry, -1 = continous retry
        public UInt32 ErrorCount;

        // Job status
        public SxsJobState State
        {
            get { return internalState; }
            set
            {
                // Setting State through this property also stamps LastStateChangeTime, which
                // IsDisposableJob measures its one-minute idle window from.
                internalState = value;
                LastStateChangeTime = DateTime.Now;
            }
        }

        // relative job
        public UInt64 JobGroup;
        public SxsJob RelatedJob;

        // Extended Job Status
        protected SxsJobState internalState;
        public String ProgressMessage;

        // Inter Thread Communication for abort
        public Boolean IsCancelPending;
        public Boolean IsPausePending;
        public Boolean KeepFlag;
        public Boolean IsAttachedScheduler;
        public Boolean IgnoreNotSupportCommand;
        
        // EventHandler

        /// <summary>
        /// Job 종료시 발생 이벤트
        /// </summary>
        public event EventHandler<SxsJobEventArgs> OnJobCompleteEvent;
        /// <summary>
        /// Job 시작시 발생 이벤트
        /// </summary>
        public event EventHandler<SxsStartEventArgs> OnJobStartedEvent;
        /// <summary>
        /// Job 완료 시간 업데이트 전송
        /// </summary>
        public event EventHandler<SxsJobProgressUpdateEventArgs> OnJobProgressUpdateEvent; 

        // Constructures
        public SxsJob(int priority)
        {
            Id = 0;
            // A PoolId of -1 marks the job as not yet placed in a pool.
            PoolId = -1;
            Priority = priority;
            QueuedTime = DateTime.Now;
            RunTime = QueuedTime;
            // This goes through the property, so LastStateChangeTime also starts at construction
            // time.
            State = SxsJobState.Queued;
            ProgressMessage = "";
            // By default a job retries without limit (-1).
            RetryLimit = -1;
            ErrorCount = 0;
            RelatedJob = null;
            JobGroup = 0;
            IsCancelPending = false;
            IsPausePending = false;
            KeepFlag = false;
            IsAttachedScheduler = false;
            IgnoreNotSupportCommand = false;
        }

        // public interface
        /// <summary>
        /// job 예약하기
        /// </summary>
        /// <param name="schedule">예약시간</param>
        /// <returns>예약 성공여부</returns>
        public Boolean SetSchedule(DateTime schedule)
        {
            // Only a job that has not started yet can be rescheduled; for any other state, nothing
            // changes and false is returned.
            if (State == SxsJobState.Standby || State == SxsJobState.Queued)
            {
                // QueuedTime is reset to now even when the new RunTime lies in the past.
                QueuedTime = DateTime.Now;
                RunTime = schedule;
                State = SxsJobState.Queued;
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Job 완료시 발생하는 이벤트 핸들러
        /// </summary>
        /// <param name="e">이벤트 아규먼트</param>
        protected virtual void OnJobCompleteEventHandler(SxsJobEventArgs e)
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot cause a null reference.
            EventHandler<SxsJobEventArgs> handler = OnJobCompleteEvent;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Job 시작시 발생하는 이벤트 핸들러
        /// </summary>
        /// <param name="e">이벤트 아규먼트</param>
        protected virtual void OnJobStartedEventHandler(SxsStartEventArgs e)
        {
            EventHandler<SxsStartEventArgs> handler = OnJobStartedEvent;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// job 진행상태 업데이트시 발생하는 이벤트 핸들러
        /// </summary>
        /// <param name="e">이벤트 아규먼트</param>
        protected virtual void OnJobProgressUpdateEventHandler(SxsJobProgressUpdateEventArgs e)
        {
            EventHandler<SxsJobProgressUpdateEventArgs> handler = OnJobProgressUpdateEvent;
            if (handler != null)
                handler(this, e);
        }

        // 쓰레드로 실행될 메인 함수
        /// <summary>
        /// 쓰레드로 실행될 Job 메인 메소드
        /// </summary>
        /// <param name="state">쓰레드 parameter</param>
        public virtual void JobMain(object state)
        {
            // The thread is named after Id, so Id should be set before the job is started.
            NameCurrentThread(String.Format("SxsJob #{0}", Id));
            // The state argument is expected to be the thread that started the job; the job takes
            // on its UI culture. Any other value leaves the culture unchanged.
            var parentcontext = state as System.Threading.Thread;
            if (parentcontext != null)
                System.Threading.Thread.CurrentThread.CurrentUICulture = parentcontext.CurrentUICulture;
        }

        /// <summary>
        /// Names the current thread. A pool thread's name can be set only once, so one that was
        /// named before (by an earlier job or the scheduler) keeps its first name.
        /// </summary>
        internal static void NameCurrentThread(string name)
        {
            try
            {
                System.Threading.Thread.CurrentThread.Name = name;
            }
            catch (InvalidOperationException)
            {
            }
        }

        // Request Event Handler
        /// <summary>
        /// Process progress update event
        /// </summary>
        /// <param name="sender">호출물체</param>
        /// <param name="e">조정명령 파라메터</param>
        protected void Request_UpdateProgressMessage(Object sender, UpdateProgressMessageEventArgs e)
        {
            // The message is stored before the event is raised, so handlers reading
            // ProgressMessage see the new text.
            ProgressMessage = e.Message;
            OnJobProgressUpdateEventHandler(new SxsJobProgressUpdateEventArgs(e.Message, this));
        }

        // public interface        
        /// <summary>
        /// job 예약
        /// </summary>
        public void SetRuntimeNow()
        {
            // modify state
            if (State == SxsJobState.Standby) State = SxsJobState.Queued;

            // set schedule
            RunTime = DateTime.Now;
        }

        // 재시작
        /// <summary>
        /// job 대기상태로 되돌리기
        /// </summary>
        /// <returns>성공여부</returns>
        public Boolean ResetStateToQueued()
        {
            return ResetStateToQueued(DateTime.Now);
        }
        /// <summary>
        /// job 대기상태로 되돌리기
        /// </summary>
        /// <param name="schedule">되돌릴 시간</param>
        /// <returns>성공여부</returns>        
        public Boolean ResetStateToQueued(DateTime schedule)
        {
            // Only a finished or paused job can go back to the queue. Standby is set first because
            // SetSchedule accepts only Standby or Queued, so without it a finished job would stay
            // finished and this would return false.
            switch (internalState)
            {
                case SxsJobState.Complete:
                case SxsJobState.Failed:
                case SxsJobState.Canceled:
                case SxsJobState.Pause:
                    // The error count starts again from zero, so a requeued job gets its full
                    // RetryLimit once more.
                    ErrorCount = 0;
                    State = SxsJobState.Standby;
                    return SetSchedule(schedule);
                default:
                    // error
                    return false;
            }
        }
        /// <summary>
        /// job 취소하기 (구현체마다 다름)
        /// </summary>
        /// <returns>취소 요청 성공여부</returns>
        public virtual Boolean Cancel()
        {
            // The base job cannot be cancelled; subclasses decide how.
            return false;
        }

        /// <summary>
        /// job 일시정지(구현체마다 다름)
        /// </summary>
        /// <returns>일시정지 요청 성공여부</returns>
        public virtual Boolean Pause()
        {
            // The base job cannot be paused; subclasses decide how.
            return false;
        }

        /// <summary>
        /// 일시정지 job 계속 실행
        /// </summary>
        /// <returns>계속 실행 성공여부</returns>
        public Boolean Resume()
        {
            // Resume acts only on a job already in Pause. A pause still pending is not cleared by
            // this and false is returned.
            if(internalState == SxsJobState.Pause)
            {
                // The pending pause flag is cleared before requeueing, so the job is not paused
                // again as soon as it restarts.
                IsPausePending = false;
                State = SxsJobState.Queued;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// job 의존관계 설정
        /// </summary>
        /// <param name="job">의존 관계에 있는 Job</param>
        public void SetRelatedJob(SxsJob job)
        {
            RelatedJob = job;
            // Setting a dependency moves the job to WaitLinkedJob from any state. RunTime is left
            // unchanged in this overload.
            State = SxsJobState.WaitLinkedJob;
        }

        /// <summary>
        /// job 의존관계 설정
        /// </summary>
        /// <param name="job">의존 관계에 있는 Job</param>
        /// <param name="schedule">의존관계 관계 대기 시간</param>
        public void SetRelatedJob(SxsJob job, DateTime schedule)
        {
            RelatedJob = job;
            RunTime = schedule;
            State = SxsJobState.WaitLinkedJob;
        }

        /// <summary>
        /// job 그룹설정
        /// </summary>
        /// <param name="groupId">job 그룹 아이디</param>
        public void SetGroupJob(UInt64 groupId)
        {
            // Group 0 means no group, so the call leaves JobGroup and State as they are.
            if (groupId == 0) return;
            JobGroup = groupId;
            // The job is parked in WaitGroupJob, whatever its state was before, including a
            // running or finished one.
            State = SxsJobState.WaitGroupJob;
        }

        // read only property
        public Boolean IsDisposableJob
        {
            get
            {
                // Any state other than Success, Failed or Cancel counts as active, so a paused or
                // waiting job is never disposable however long it sits.
                if (IsActiveJob) return false;
                if (KeepFlag) return false;
                // A job becomes disposable one minute after its last state change. For example, a
                // job that failed at 10:00:00 is kept until just after 10:01:00.
                if (DateTime.Now > LastStateChangeTime.AddMinutes(1))
                {
                    return true;
                }
                return false;
            }
        }

        public Boolean IsActiveJob
        {
            get
            {
                switch (internalState)
                {
                    case SxsJobState.Failed:
                    case SxsJobState.Canceled:
                    case SxsJobState.Complete:
                        return false;
                    default:
                        return true;
                }
            }
        }

        /// <summary>
        /// Processing and AsyncQuery are the only states that count as running work.
        /// </summary>
        public Boolean IsProcessing
        {
            get
            {
                switch (internalState)
                {
                    case SxsJobState.Processing:
                    case SxsJobState.AsyncQuery:
                        return true;
                    default:
                        return false;
                }
            }
        }

        // 사용서의 정의가 필요한 메서드

        // 시작조건이 되었는지 체크, EmptyJob 잡
        /// <summary>
        /// job 실행체마다 다름
        /// (WakeupProc 함수에서 사용됨)
        /// 보통 쓰레드 변수에 대한 lock 이 적용된 
        /// 쓰레드 상태 체크용으로 구현하는 것이 일반적
        /// </summary>
        /// <returns></returns>
        public virtual Boolean GetRequestToken()
        {
            // Thread base default
            return true;
        }
        // 완료처리 deque 를 위한 token blocking
        /// <summary>
        /// job 실행체마다 다름
        /// (CompleteJobProcedure 함수에서 사용됨)
        /// 보통 쓰레드 변수에 대한 lock 이 적용된 
        /// 쓰레드 상태 체크용으로 구현하는 것이 일반적
        /// 완료처리 리스트의 deque를 위해
        /// active job list를 blocking 할 때 사용됨
        /// </summary>
        /// <returns></returns>
        public virtual Boolean ReleaseRequestToken() 
        {
            // Thread base default
            return true;
        }
        // Queued -> Processing State
        /// <summary>
        /// job 초기화.
        /// GetRequestToken 함수보다 먼저 체크하기 때문에
        /// 연결 초기화 같은 동기 작업에 보통 사용하는 것이 일반적
        /// </summary>
        /// <returns></returns>
        public virtual Boolean Initialize()
        {
            // The base job needs no setup and always reports success.
            return true;
        }
        // Paused -> Queued State
        /// <summary>
        /// 일시정지 job에 보낼 깨우기 명령
        /// </summary>
        /// <returns></returns>
        public virtual Boolean Wakeup()
        {
            // Unlike Resume, Wakeup sets Queued from any state and does not clear IsPausePending.
            State = SxsJobState.Queued;
            return true;
        }

        #region Validation
        public override string ToString()
        {
            return String.Format("SxsJob #{0} ** Empty Job **", Id);
        }
        #endregion

    }
}
