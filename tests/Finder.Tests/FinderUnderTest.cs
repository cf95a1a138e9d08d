using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Stubs.Devices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Finder.Tests
{
    [CollectionDefinition("Finder")]
    public class FinderCollection : ICollectionFixture<FinderUnderTest>
    {
    }

    /// <summary>
    /// Finder's main window on its own UI thread, with the device stand-in playing a master TX
    /// (127.0.0.2) that lists a silent RX slave (127.0.0.4), two lone RXs (127.0.0.3 and .5) and a
    /// TX on the private network's address (10.77.0.1). Runs under Xvfb in the private network namespace, with MONO_IOMAP=all.
    /// </summary>
    public sealed class FinderUnderTest : IDisposable
    {
        public readonly DeviceStandIn Devices = new DeviceStandIn { AnnounceIntervalMs = 500, ExpireSeconds = 2 };
        public FinderMainForm Form;
        private readonly Thread ui;

        public FinderUnderTest()
        {
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a => a.Address.Equals(IPAddress.Parse("10.77.0.1"))), "run the tests in the private network namespace (README)");
            foreach (var spec in new[] {
                "TX,VX-T1,00:11:22:33:44:55,127.0.0.2,master",
                "RX,VX-R1,00:11:22:33:44:66,127.0.0.3,lone",
                "RX,VX-R1,00:11:22:33:44:77,127.0.0.4,slave2,master,silent",
                "TX,VX-T2,00:11:22:33:44:88,10.77.0.1,edge",
                "RX,VX-R2,00:11:22:33:44:99,127.0.0.5,movable" })
            {
                Devices.Nodes.Add(Node.Parse(spec, Devices.Nodes));
            }
            Devices.Start();
            // Finder's launcher starts the finder agent stand-in built beside these tests (the
            // test host has no entry assembly to look beside; MONO_IOMAP=all reads the path).
            TelleVex.UdpServiceLuncher.SetAgentPathBase("SxUdpSvc.exe", AppDomain.CurrentDomain.BaseDirectory);

            var shown = new ManualResetEventSlim();
            Exception failure = null;
            ui = new Thread(() =>
            {
                try
                {
                    Form = new FinderMainForm();
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                }
                catch (Exception e)
                {
                    failure = e;
                    shown.Set();
                }
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(20000), "Finder's window did not open");
            Assert.Null(failure);
        }

        public ListView List { get { return OnUi(() => Form.Controls.OfType<ListView>().Single()); } }

        public T OnUi<T>(Func<T> f) { return (T)Form.Invoke(f); }

        public void OnUi(Action a) { Form.Invoke(a); }

        /// <summary>The rows as shown: model, IP, MAC, status and RSSI texts.</summary>
        public string[][] Rows()
        {
            return OnUi(() =>
            {
                var list = Form.Controls.OfType<ListView>().Single();
                return Enumerable.Range(0, list.VirtualListSize)
                    .Select(i => list.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text.Trim()).ToArray()).ToArray();
            });
        }

        public bool WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            for (var end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (condition()) return true;
            }
            return false;
        }

        /// <summary>The open form of type T, once it shows.</summary>
        public T OpenForm<T>() where T : Form
        {
            T form = null;
            Assert.True(WaitFor(() => (form = OnUi(() => Application.OpenForms.OfType<T>().FirstOrDefault())) != null), typeof(T).Name + " did not open");
            return form;
        }

        public void Dispose()
        {
            if (Form != null) OnUi(() => Form.Close());
            ui.Join();
            Devices.Dispose();
        }
    }
}
