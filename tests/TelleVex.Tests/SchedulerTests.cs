/*
 * Drives SxsScheduler and MiraRiaJob against the shared fixture. The tests cover priority order
 * with one worker, chained and grouped jobs, repeating jobs, polling of async commands to their
 * end or error, and retries of temporary errors. They also check how GroupJobBuilder merges nodes
 * of the same group into one multiple-target request on the group's TX. Most tests use
 * StandIn.Run, which queues a job on the fixture's scheduler and waits for an end state, returning
 * the last result the job reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TelleVex.MiraRia;
using TelleVex.Scheduler;
using Xunit;

namespace TelleVex.Tests
{
    [Collection("StandIn")]
    public class SchedulerTests
    {
        private readonly StandIn standIn;

        public SchedulerTests(StandIn standIn) { this.standIn = standIn; }

        [Fact]
        public void JobsRunByPriorityAndChains()
        {
            var started = new List<SxsJob>();
            var jobs = new[] { 30, 10, 20 }.Zip(new[] { standIn.Master, standIn.Slave1, standIn.Node("lone5") },
                (priority, node) => new MiraRiaJob(priority, new GetNodeStatus(node))).ToArray();
            foreach (var job in jobs) job.OnJobStartedEvent += (s, e) => { lock (started) started.Add(e.Job); };
            using (var scheduler = new SxsScheduler { CommunicationRetryInterval = 1 })
            {
                scheduler.AddNewJobRange(jobs);
                // All jobs are queued before the single worker starts, so the start order depends
                // only on priority.
                scheduler.StartProcess(1);
                Assert.True(SpinWait.SpinUntil(() => jobs.All(j => j.State == SxsJobState.Complete), 50000));
            }
            Assert.Equal(new[] { jobs[1], jobs[2], jobs[0] }, started);

            // A chained job waits for the one before it.
            var first = new MiraRiaJob(5, new GetNodeStatus(standIn.Master));
            var second = new MiraRiaJob(5, new GetNodeStatus(standIn.Node("lone5")));
            standIn.Scheduler.AddChainedNewJobs(new[] { first, second });
            // The chained second job waits as soon as it is added, before the first has run.
            Assert.Equal(SxsJobState.WaitLinkedJob, second.State);
            Assert.True(SpinWait.SpinUntil(() => second.State == SxsJobState.Complete, 20000));
            Assert.True(second.LastStateChangeTime >= first.LastStateChangeTime);

            // Each group added wakes its first waiting jobs, whatever the group before it holds.
            var queuedInGroup = new MiraRiaJob(5, new GetNodeStatus(standIn.Master));
            queuedInGroup.SetGroupJob(7);
            // The state is set by hand so that group 7 already holds a queued job when the range
            // is added.
            queuedInGroup.State = SxsJobState.Queued;
            var waitingInGroup = new MiraRiaJob(5, new GetNodeStatus(standIn.Master));
            waitingInGroup.SetGroupJob(8);
            // This scheduler is never started, so only the states assigned when the jobs are added
            // are checked.
            new SxsScheduler().AddNewJobRange(new SxsJob[] { queuedInGroup, waitingInGroup });
            Assert.Equal(SxsJobState.Queued, waitingInGroup.State);
        }

        [Fact]
        public void OneThreadRunsJobAfterJob()
        {
            // The scheduler hands jobs to pool threads, and a pool thread runs one job after another.
            var results = new List<MiraRiaResultCode>();
            foreach (var job in new[] { new MiraRiaJob(5, new GetNodeStatus(standIn.Master)), new MiraRiaJob(5, new GetNodeStatus(standIn.Slave1)) })
            {
                job.OnJobCompleteEvent += (s, e) => results.Add(e.ResultCode);
                // JobMain runs the job on the test thread and raises its completion before
                // returning, so the results are complete at the assert.
                job.JobMain(null);
            }
            Assert.Equal(new[] { MiraRiaResultCode.OK, MiraRiaResultCode.OK }, results.ToArray());
        }

        [Fact]
        public void RepeatingJobRunsAgain()
        {
            int completed = 0;
            var job = new MiraRiaJob(5, new GetNodeStatus(standIn.Master)) { RepeatInterval = 1 };
            EventHandler<MirariaSchedulerEventArgs> count = (s, e) => { if (e.Job == job && e.Code == MirariaSchedulerEventCode.Complete) Interlocked.Increment(ref completed); };
            standIn.Scheduler.OnJobStateChangeEvent += count;
            standIn.Scheduler.AddNewJob(job);
            // Waiting for two completions shows that the job ran again after its first completion.
            Assert.True(SpinWait.SpinUntil(() => completed >= 2, 10000));
            Assert.Equal(SxsJobState.RepeatQueued, job.State);
            // Cancelling keeps the repeating job from running on in the shared scheduler after
            // this test.
            Assert.True(standIn.Scheduler.CancelJob(job));
            standIn.Scheduler.OnJobStateChangeEvent -= count;
        }

        [Fact]
        public void AsyncCommandsArePolledToTheirEndOrTheirError()
        {
            var results = new List<MiraRiaResultCode>();
            var job = new MiraRiaJob(5, new RestartSystem(standIn.Master));
            job.OnJobCompleteEvent += (s, e) => results.Add(e.ResultCode);
            Assert.Equal(MiraRiaResultCode.CompleteAsyncCmd, standIn.Run(job));
            // OnJobCompleteEvent fires for each stage of the async command: accepted, in progress,
            // complete. Run returns the last of these.
            Assert.Equal(new[] { MiraRiaResultCode.AcceptAsyncCmd, MiraRiaResultCode.AsyncCmdInProgress, MiraRiaResultCode.CompleteAsyncCmd }, results.ToArray());
            Assert.Equal("restarting", job.ProgressMessage);

            // The node goes away while its command runs: the poll gets the device's error.
            var lone5 = standIn.Device("lone5");
            var gone = new MiraRiaJob(5, new FactoryDefault(standIn.Node("lone5")));
            // On acceptance the device is removed, under the same lock as the other users of the
            // list, so the next poll finds the command's node gone.
            gone.OnJobCompleteEvent += (s, e) => { if (e.ResultCode == MiraRiaResultCode.AcceptAsyncCmd) lock (standIn.Devices.Nodes) standIn.Devices.Nodes.Remove(lone5); };
            try
            {
                Assert.Equal(MiraRiaResultCode.AsyncPidError, standIn.Run(gone));
                Assert.Equal(SxsJobState.Failed, gone.State);
            }
            finally
            {
                // Puts lone5 back for the tests that follow, whatever the outcome.
                lock (standIn.Devices.Nodes) standIn.Devices.Nodes.Add(lone5);
            }

            var adaptive = new MiraRiaAdaptiveAsyncJob(5, new RestartSystem(standIn.Master));
            // The interval starts at 100 and doubles up to the limit: 100, 200, 400, 800, then
            // 1600 is held to 1000, and it stays 1000 on every later call.
            Assert.Equal(new[] { 100, 200, 400, 800, 1000 }, Enumerable.Range(0, 5).Select(i => adaptive.GetAsyncInterval(1000)));
            Assert.All(Enumerable.Range(0, 40).Select(i => adaptive.GetAsyncInterval(1000)), interval => Assert.Equal(1000, interval));
        }

        [Fact]
        public void TemporaryErrorsAreRetriedThenGivenUp()
        {
            var master = standIn.Device("master");
            master.VideoStatus |= 0x10;   // maintenance mode: the node cannot adjust now (52)
            try
            {
                var retried = 0;
                // With RetryLimit 1 there is one retry. Both attempts meet maintenance mode, so
                // the job fails with the temporary error.
                var job = new MiraRiaJob(5, new VideoControl(standIn.Master, VideoControlSubcommand.StartAutoAdjust)) { RetryLimit = 1 };
                EventHandler<MirariaSchedulerEventArgs> count = (s, e) => { if (e.Job == job && e.Code == MirariaSchedulerEventCode.RetryQueued) retried++; };
                standIn.Scheduler.OnJobStateChangeEvent += count;
                Assert.Equal(MiraRiaResultCode.CmdTempUnacceptable, standIn.Run(job));
                standIn.Scheduler.OnJobStateChangeEvent -= count;
                Assert.Equal(1, retried);
                Assert.Equal(SxsJobState.Failed, job.State);

                // Retried until the node can: maintenance mode ends before the retry.
                job = new MiraRiaJob(5, new VideoControl(standIn.Master, VideoControlSubcommand.StartAutoAdjust)) { RetryLimit = 1 };
                // The handler clears bit 0x10 (0xFFEF keeps every other bit) when the first
                // attempt reports the temporary error, so the one retry succeeds. ErrorCount
                // counts that single failure.
                job.OnJobCompleteEvent += (s, e) => { if (e.ResultCode == MiraRiaResultCode.CmdTempUnacceptable) master.VideoStatus &= 0xFFEF; };
                Assert.Equal(MiraRiaResultCode.CompleteAsyncCmd, standIn.Run(job));
                Assert.Equal(1u, job.ErrorCount);
            }
            finally
            {
                // The bit is cleared again here so that a failed assert does not leave master in
                // maintenance mode for later tests.
                master.VideoStatus &= 0xFFEF;
            }

            // A device error that is not temporary fails at once.
            var bad = new SetConfigData(standIn.Slave1);
            bad.SetConfigDataString("0106=5\r\n");
            var refusedConfig = new MiraRiaJob(5, bad) { RetryLimit = 3 };
            // The device refuses this data, and that refusal is not a temporary error. The job
            // fails after one error even though RetryLimit is 3.
            Assert.Equal(MiraRiaResultCode.DataBodyError, standIn.Run(refusedConfig));
            Assert.Equal(1u, refusedConfig.ErrorCount);
        }

        /// <summary>A multiple-target reply, fed to the request's own parser.</summary>
        class RepliedRestart : RestartSystem
        {
            public RepliedRestart(NodeInfo node, string reply) : base(node) { rawResultString = reply; }
            /// <summary>
            /// Exposes the protected multiple-result parser, which returns the number of targets
            /// read.
            /// </summary>
            public int Parse() { return ParseMultipleResult(); }
        }

        /// <summary>What a caller of GroupJobBuilder writes: the request for one node.</summary>
        class Builder : GroupJobBuilder
        {
            private readonly Func<NodeInfo, MiraRiaRequest> create;
            public Builder(NodeInfoCollection nodes, Func<NodeInfo, MiraRiaRequest> create) : base(nodes) { this.create = create; }
            /// <summary>
            /// The second argument is ignored: every node gets the request made by the delegate.
            /// </summary>
            protected override MiraRiaRequest CreateSingleRequest(NodeInfo node, object o) { return create(node); }
        }

        [Fact]
        public void GroupJobBuilderMakesOneMultipleTargetJobPerGroup()
        {
            var nodes = new NodeInfoCollection();
            Func<string, NodeType, uint, NodeInfo> add = (mac, type, group) =>
            {
                var node = new NodeInfo { MacAddr = new MacAddress(mac), Type = type, GroupNumber = group, MiraRiaVersion = 0x020200, HostName = mac };
                nodes.Add(node);
                return node;
            };
            var master = add("000000000001", NodeType.TX, 1);
            var group1 = new[] { add("000000000002", NodeType.RX, 1), add("000000000003", NodeType.RX, 1) };
            var alone = add("000000000004", NodeType.RX, 2);
            var noMaster = new[] { add("000000000005", NodeType.RX, 3), add("000000000006", NodeType.RX, 3) };
            // The targets are group 1's two RXs (its TX, master, is not a target), group 2's lone
            // RX, and group 3's two RXs, which have no TX.
            var targets = group1.Concat(new[] { alone }).Concat(noMaster).ToArray();

            var jobs = new Builder(nodes, n => new RestartSystem(n)).BuildJobList(targets, 5);
            // 4 jobs = one multiple-target job for group 1, sent to its TX, plus single jobs for
            // the group 2 node and the two group 3 nodes.
            Assert.Equal(4, jobs.Length);
            var multiple = jobs.Single(j => j.Request.GetTargetType() == MiraRiaRequest.TargetType.Multiple);
            Assert.Same(master, multiple.Request.Node);
            Assert.Equal(group1.Select(n => n.MacAddr), multiple.Request.MTargets);
            // Sorting by group number makes the check independent of the order of the single jobs.
            Assert.Equal(new[] { alone }.Concat(noMaster), jobs.Where(j => j != multiple).Select(j => j.Request.Node).OrderBy(n => n.GroupNumber));

            // A request that cannot take several targets gets a job for each node.
            Assert.Equal(5, new Builder(nodes, n => new GetNodeStatus(n)).BuildJobList(targets, 5).Length);

            // Against the stand-in: one request to the master restarts both of its slaves.
            int restarts = ControlTests.Count(standIn.Device("slave2"), "Restarts");
            // Single requires both slaves to fold into one job, sent to their master.
            var restart = new Builder(standIn.Nodes, n => new RestartSystem(n)).BuildJobList(new[] { standIn.Slave1, standIn.Slave2 }, 5).Single();
            Assert.Equal(MiraRiaResultCode.MultipleResult, standIn.Run(restart));
            // The results come back per target, in MAC order.
            Assert.Equal(new[] { "00:11:22:33:44:66", "00:11:22:33:44:77" }, restart.Request.MResults.Select(r => r.MacAddr.ToString()));
            Assert.All(restart.Request.MResults, r => Assert.Equal(MiraRiaResultCode.OK, r.ResultCode));
            // One multiple-target request raised slave2's restart count by exactly one.
            Assert.Equal(restarts + 1, ControlTests.Count(standIn.Device("slave2"), "Restarts"));

            // A target's line may hold the code alone.
            var replied = new RepliedRestart(standIn.Master, "32\r\n001122334466,20\r\n001122334477,41\r\n");
            Assert.Equal(2, replied.Parse());
            Assert.Equal(new[] { MiraRiaResultCode.OK, MiraRiaResultCode.NodeNotFound }, replied.MResults.Select(r => r.ResultCode).ToArray());
        }
    }
}
