/*
 * A shared xUnit collection fixture: it starts DeviceStandIn with six devices and feeds the
 * announcing ones into a NodeInfoCollection, as the listener would. It then starts a two-worker
 * scheduler and runs GetNodeList on master, so the silent slave2 enters the collection only as
 * master's remote child. Tests in the "StandIn" collection share this one instance, and Run is
 * their way to push a job through and wait for its end. Dispose stops the scheduler before it
 * disposes the devices.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Stubs.Devices;
using TelleVex.MiraRia;
using TelleVex.Scheduler;
using Xunit;

namespace TelleVex.Tests
{
    /// <summary>
    /// Ties the collection name to the fixture. xUnit needs only the attribute and the interface,
    /// so the class stays empty.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }

    /// <summary>
    /// The device stand-in playing master (TX, 127.0.0.2) with slave1 (127.0.0.3) and the
    /// relayed-only slave2 (127.0.0.4), and three lone RXs (127.0.0.5 to .7), known to a
    /// NodeInfoCollection as the library knows them; a running scheduler. Runs in the private
    /// network namespace (README).
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly DeviceStandIn Devices = new DeviceStandIn { AnnounceIntervalMs = 60000 };
        public readonly NodeInfoCollection Nodes = new NodeInfoCollection();
        /// <summary>
        /// The smallest intervals, so async polls and retries follow quickly in the tests.
        /// </summary>
        public readonly SxsScheduler Scheduler = new SxsScheduler { AsyncCommandQueryInterval = 1, CommunicationRetryInterval = 1 };
        public readonly NodeInfo Master, Slave1, Slave2;

        public StandIn()
        {
            // If the private network address is missing, the constructor fails. Every test in the
            // collection then fails with this message.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a => a.Address.Equals(IPAddress.Parse("10.77.0.1"))), "run the tests in the private network namespace (README)");
            foreach (var spec in new[] {
                "TX,VX-T1,00:11:22:33:44:55,127.0.0.2,master",
                "RX,VX-R1,00:11:22:33:44:66,127.0.0.3,slave1,master",
                "RX,VX-R1,00:11:22:33:44:77,127.0.0.4,slave2,master,silent",
                "RX,VX-R2,00:11:22:33:45:05,127.0.0.5,lone5",
                "RX,VX-R2,00:11:22:33:45:06,127.0.0.6,lone6",
                "RX,VX-R2,00:11:22:33:45:07,127.0.0.7,lone7" })
            {
                Devices.Nodes.Add(Stubs.Devices.Node.Parse(spec, Devices.Nodes));
            }
            Devices.Start();
            foreach (var device in Devices.Nodes.Where(n => n.Announces)) Announce(device);
            Master = Node("master");
            Slave1 = Node("slave1");
            // The scheduler has to be running before Run below, since Run waits for the job to
            // end.
            Scheduler.StartProcess(2);

            var list = new GetNodeList(Master);
            list.UpdateNodeInformationEvent += Nodes.GetNodeList_Callback;
            Assert.Equal(MiraRiaResultCode.OK, Run(list));
            Slave2 = Node("slave2");
            // slave2 was never announced, so it exists only as a remote node under master.
            Assert.True(Slave2.Routing.IsRemoteNode);
        }

        /// <summary>The device's announcement, taken in as the listener hands it on.</summary>
        public NodeInfo Announce(Node device)
        {
            var packet = new InformationPacket();
            Assert.True(packet.Parse(DeviceStandIn.Announcement(device, 0, 1)));
            packet.IpAddress = device.Address;
            return Nodes.UpdateItem(packet);
        }

        /// <summary>
        /// Single throws if no node, or more than one, has the host name.
        /// </summary>
        public NodeInfo Node(string hostName) { return Nodes.Single(n => n.HostName == hostName); }

        /// <summary>
        /// Takes the same lock as the tests that add devices to this list and remove them from it.
        /// </summary>
        public Node Device(string hostName) { lock (Devices.Nodes) return Devices.Nodes.Single(n => n.HostName == hostName); }

        public MiraRiaResultCode Run(MiraRiaRequest request) { return Run(new MiraRiaJob(5, request)); }

        /// <summary>Runs the job on the scheduler until it completes or fails; the last result it reported.</summary>
        public MiraRiaResultCode Run(SxsJob job, SxsScheduler scheduler = null)
        {
            scheduler = scheduler ?? Scheduler;
            var done = new ManualResetEventSlim();
            var result = MiraRiaResultCode.None;
            // Async commands report several times, so result keeps the last code reported.
            job.OnJobCompleteEvent += (s, e) => result = e.ResultCode;
            EventHandler<MirariaSchedulerEventArgs> watch = (s, e) =>
            {
                // Only these four codes end the wait. Retry and repeat events leave it waiting.
                if (e.Job == job && (e.Code == MirariaSchedulerEventCode.Complete || e.Code == MirariaSchedulerEventCode.Failed
                    || e.Code == MirariaSchedulerEventCode.Canceled || e.Code == MirariaSchedulerEventCode.AuthFailed)) done.Set();
            };
            // The watcher is subscribed before the job is added, so a job that ends at once is
            // still seen.
            scheduler.OnJobStateChangeEvent += watch;
            scheduler.AddNewJob(job);
            Assert.True(done.Wait(60000), "the job did not end: " + job);
            scheduler.OnJobStateChangeEvent -= watch;
            return result;
        }

        public void Dispose()
        {
            // The scheduler is stopped first, so no job is left running against devices that are
            // already disposed.
            Scheduler.StopProcess(true);
            Devices.Dispose();
        }
    }
}
