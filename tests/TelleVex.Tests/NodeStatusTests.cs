/*
 * Runs status requests against the shared fixture: GetNodeStatus straight to master, and
 * GetLatestNodeStatus for slave2, which is known only through master. It also checks IniReader's
 * parsing rules on literal text. The "StandIn" collection attribute gives this class the same
 * fixture instance as SchedulerTests.
 */
using TelleVex.MiraRia;
using Xunit;

namespace TelleVex.Tests
{
    [Collection("StandIn")]
    public class NodeStatusTests
    {
        private readonly StandIn standIn;

        /// <summary>
        /// xUnit passes in the collection's single fixture instance.
        /// </summary>
        public NodeStatusTests(StandIn standIn) { this.standIn = standIn; }

        [Fact]
        public void StatusOfDirectAndRelayedNodes()
        {
            var status = new GetNodeStatus(standIn.Master);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(status));
            Assert.Equal("master", status.NodeStatus.GetString("System", "HostName"));
            // Section names match regardless of case: "system" finds the [System] section.
            Assert.Equal("127.0.0.2", status.NodeStatus.GetString("system", "IPAddress"));
            Assert.True(status.NodeStatus.GetInt("System", "Uptime", -1) >= 0);

            // slave2 is known only through its master, which relays the request (T=).
            var latest = new GetLatestNodeStatus(standIn.Slave2);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(latest));
            // The request for slave2 goes to master's address, and master relays it to slave2.
            Assert.Equal("127.0.0.2", latest.TargetHostname);
            Assert.Equal("slave2", latest.NodeStatus.GetString("System", "HostName"));
            Assert.Equal("00:11:22:33:44:77", latest.NodeStatus.GetString("System", "MacAddress"));
        }

        [Fact]
        public void StatusIniParsing()
        {
            var ini = new IniReader();
            // The first line and the key before any section are skipped, as are lines starting
            // with # or ;. Values split at the first '=', so "Name=a=b" gives "a=b". A line may
            // end with \n alone.
            Assert.True(ini.LoadString("20\r\nignored=before any section\r\n[System]\r\n# comment=no\r\n;also=no\r\nName=a=b\r\n\r\nCount=12\r\nBad=x1\r\n[Video]\r\nStatus=3\n"));
            Assert.False(ini.IsExistKey("System", "ignored"));
            Assert.False(ini.IsExistKey("System", "# comment"));
            Assert.Equal("a=b", ini.GetString("system", "Name"));
            Assert.Equal(12, ini.GetInt("System", "Count", 0));
            // "x1" is not a number, so the default 7 comes back. A missing section does the same
            // on the next line.
            Assert.Equal(7, ini.GetInt("System", "Bad", 7));
            Assert.Equal(7, ini.GetInt("Audio", "Status", 7));
            Assert.Equal("d", ini.GetString("Video", "Missing", "d"));
            Assert.Equal("3", ini.GetString("Video", "Status"));

            var outside = new IniReader();
            // With the second argument true, keys before any section go into a section named
            // "default".
            Assert.True(outside.LoadString("Key=1\r\n[Other]\r\nKey=2", true));
            Assert.Equal("1", outside.GetString("default", "Key"));
            Assert.Equal("2", outside.GetString("Other", "Key"));

            // Loading again replaces what the reader held.
            Assert.True(outside.LoadString("Key=3\r\n[Other]\r\nKey=4", true));
            Assert.Equal("4", outside.GetString("Other", "Key"));
        }
    }
}
