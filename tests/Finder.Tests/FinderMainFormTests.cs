using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Finder.Tests
{
    [Collection("Finder")]
    public class FinderMainFormTests
    {
        private readonly FinderUnderTest finder;

        public FinderMainFormTests(FinderUnderTest finder)
        {
            this.finder = finder;
            // The slave at ...:77 appears only through its master, so once its row is there the
            // list is filled for every test.
            Assert.True(finder.WaitFor(() => finder.Rows().Any(r => r[2] == "00:11:22:33:44:77")), "the master's slave never showed");
        }

        string[] Row(string mac) { return finder.Rows().Single(r => r[2] == mac); }

        [Fact]
        public void ShowsAnnouncingNodesAndTheMastersSlavesAndDropsSilentOnes()
        {
            Assert.Equal(new[] { "VX-T1", "127.0.0.2", "00:11:22:33:44:55", "Video sending", "-40" }, Row("00:11:22:33:44:55"));
            Assert.Equal("Video playing", Row("00:11:22:33:44:66")[3]);
            Assert.Equal(new[] { "VX-R1", "127.0.0.4", "00:11:22:33:44:77", "Video playing / Your connected remote smartNode", "-55" }, Row("00:11:22:33:44:77"));

            // The node named lone is the one whose row has the MAC ...:66. The finally block makes
            // it announce again, because later tests in the shared fixture expect that row to be
            // there.
            var lone = finder.Devices.Nodes.Single(n => n.HostName == "lone");
            int shown = finder.Rows().Length;
            lone.Announces = false;
            try
            {
                Assert.True(finder.WaitFor(() => finder.Rows().All(r => r[2] != "00:11:22:33:44:66")), "a silent node stayed in the list");
                Assert.Equal(shown - 1, finder.Rows().Length);
            }
            finally
            {
                lone.Announces = true;
            }
            Assert.True(finder.WaitFor(() => finder.Rows().Any(r => r[2] == "00:11:22:33:44:66")));
        }

        void ClickColumn(int column)
        {
            // OnColumnClick is protected, so it is called by reflection on the UI thread, the way
            // a real header click would run.
            finder.OnUi(() => typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(finder.List, new object[] { new ColumnClickEventArgs(column) }));
        }

        [Fact]
        public void ColumnClickSortsTogglesAndIsKept()
        {
            ClickColumn(4);
            // The kept order is the column index plus one, negative when descending: column 4
            // gives 5, then -5 on a second click, and column 2 gives 3.
            Assert.Equal(5, Properties.Settings.Default.NodeListSortOrder);
            var rssi = finder.Rows().Select(r => r[4]).ToArray();
            // The RSSI values are compared as numbers, so ascending puts -55 before -40.
            Assert.Equal(rssi.OrderBy(int.Parse), rssi);

            ClickColumn(4);
            Assert.Equal(-5, Properties.Settings.Default.NodeListSortOrder);
            rssi = finder.Rows().Select(r => r[4]).ToArray();
            Assert.Equal(rssi.OrderByDescending(int.Parse), rssi);

            ClickColumn(2);
            Assert.Equal(3, Properties.Settings.Default.NodeListSortOrder);
            var macs = finder.Rows().Select(r => r[2]).ToArray();
            Assert.Equal(macs.OrderBy(m => m), macs);
        }

        [Theory]
        [InlineData("00:11:22:33:44:55", true, true)]    // direct, loopback: a local and an unset network
        [InlineData("00:11:22:33:44:88", true, false)]   // direct, on the private network only
        [InlineData("00:11:22:33:44:77", false, false)]  // known only through its master
        public void NodeMenuFollowsTheSelectedNodesAddress(string mac, bool webInterface, bool setIpAddress)
        {
            var menu = finder.OnUi(() => finder.Form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Single(i => i.Text == "&Node").DropDownItems);
            finder.OnUi(() =>
            {
                var list = finder.List;
                list.SelectedIndices.Clear();
                // The list is virtual, so the row is found by index up to VirtualListSize and not
                // by searching its items.
                int row = Enumerable.Range(0, list.VirtualListSize).Single(i => list.Items[i].SubItems[2].Text == mac);
                list.SelectedIndices.Add(row);
            });
            Assert.Equal(webInterface, finder.OnUi(() => menu[0].Enabled));
            Assert.Equal(setIpAddress, finder.OnUi(() => menu[1].Enabled));

            finder.OnUi(() => finder.List.SelectedIndices.Clear());
            // With no row selected, both items of the Node menu must be off.
            Assert.False(finder.OnUi(() => menu[0].Enabled || menu[1].Enabled));
        }
    }
}
