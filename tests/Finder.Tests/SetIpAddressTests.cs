using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Stubs.Devices;
using TelleVex;
using TelleVex.Scheduler;
using Xunit;

namespace Finder.Tests
{
    /// <summary>Node → Set an IP address: IPAddressSetDialog's two jobs on the scheduler.</summary>
    [Collection("Finder")]
    public class SetIpAddressTests
    {
        /// <summary>
        /// Shared fixture from the "Finder" collection; every control read or write below goes
        /// through finder.OnUi rather than touching controls from the test thread.
        /// </summary>
        private readonly FinderUnderTest finder;

        public SetIpAddressTests(FinderUnderTest finder)
        {
            this.finder = finder;
        }

        /// <summary>Enters the address, presses OK and returns the result the wait dialog shows.</summary>
        string SetAddress(string address)
        {
            var dialog = finder.OpenForm<IPAddressSetDialog>();
            var text = finder.OnUi(() => dialog.Controls.OfType<TextBox>().Single());
            var ok = finder.OnUi(() => dialog.Controls.OfType<Button>().Single(b => b.Name == "OkBtn"));
            // Three parts is not a whole address, so OK must stay disabled and the box must turn
            // pink before the full address is typed.
            finder.OnUi(() => text.Text = "127.0.0");
            Assert.False(finder.OnUi(() => ok.Enabled));
            Assert.Equal(System.Drawing.Color.Pink, finder.OnUi(() => text.BackColor));
            finder.OnUi(() => text.Text = address);
            Assert.True(finder.OnUi(() => ok.Enabled));
            // The click is posted, not awaited, because OK leads on to a second dialog that this
            // thread must go and find.
            finder.Form.BeginInvoke((MethodInvoker)ok.PerformClick);

            var info = finder.OpenForm<SetIPAddrInfoDialog>();
            var label = finder.OnUi(() => info.Controls.OfType<Label>().Single());
            var close = finder.OnUi(() => info.Controls.OfType<Button>().Single());
            // The close button only shows once a result is in, so its visibility is the signal
            // that the jobs have finished.
            Assert.True(finder.WaitFor(() => finder.OnUi(() => close.Visible)), "no result was shown");
            string result = finder.OnUi(() => label.Text);
            finder.Form.BeginInvoke((MethodInvoker)close.PerformClick);
            // Closing the result dialog must also close the set dialog; waiting until none is open
            // keeps a leftover dialog from being found by the next test.
            Assert.True(finder.WaitFor(() => finder.OnUi(() => Application.OpenForms.OfType<IPAddressSetDialog>().Count() == 0)));
            return result;
        }

        [Fact]
        public void MovesTheSelectedNodeToTheNewAddress()
        {
            const string mac = "00:11:22:33:44:99";
            // Column 2 of a row is the MAC and column 1 the address, as the final check also
            // relies on.
            Assert.True(finder.WaitFor(() => finder.Rows().Any(r => r[2] == mac)));
            var menu = finder.OnUi(() => finder.Form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Single(i => i.Text == "&Node").DropDownItems[1]);
            finder.OnUi(() =>
            {
                var list = finder.List;
                list.SelectedIndices.Clear();
                // The list is virtual, so the row is found by scanning its indexes and selected by
                // index; Single fails if the MAC is missing or listed twice.
                list.SelectedIndices.Add(Enumerable.Range(0, list.VirtualListSize).Single(i => list.Items[i].SubItems[2].Text == mac));
            });
            finder.Form.BeginInvoke((MethodInvoker)menu.PerformClick);

            Assert.Equal("set ip addr complete", SetAddress("127.0.0.50"));
            Assert.Equal(IPAddress.Parse("127.0.0.50"), finder.Devices.Nodes.Single(n => n.Mac == mac).Address);
            Assert.True(finder.WaitFor(() => finder.Rows().Single(r => r[2] == mac)[1] == "127.0.0.50"), "the node did not show at its new address");
        }

        [Fact]
        public void FailsWhenNoDeviceAnswers()
        {
            // A node that no device plays: nothing answers the request broadcast for its MAC.
            var nodes = new NodeInfoCollection();
            var pkt = new InformationPacket();
            pkt.Parse(DeviceStandIn.Announcement(Node.Parse("TX,VX-T9,00:11:22:33:44:AA,127.0.0.77,nobody", new Node[0]), 0, 1));
            pkt.IpAddress = IPAddress.Parse("127.0.0.77");
            var node = nodes.UpdateItem(pkt);
            // A separate scheduler is started here, so the dialog gets one to run its two jobs on.
            var scheduler = new SxsScheduler();
            scheduler.StartProcess(2);

            finder.Form.BeginInvoke((MethodInvoker)(() => new IPAddressSetDialog(node, scheduler).ShowDialog()));
            Assert.Equal("set ip addr failed", SetAddress("127.0.0.78"));
        }
    }
}
