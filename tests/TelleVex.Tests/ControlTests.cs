using System;
using System.Globalization;
using System.IO;
using TelleVex.MiraRia;
using Xunit;

namespace TelleVex.Tests
{
    [Collection("StandIn")]
    public class ControlTests
    {
        private readonly StandIn standIn;

        public ControlTests(StandIn standIn) { this.standIn = standIn; }

        /// <summary>A command no node knows.</summary>
        class GetProtocolVersion : MiraRiaRequest
        {
            /// <summary>
            /// Only the command value is given; no request body is added.
            /// </summary>
            public GetProtocolVersion(NodeInfo node) : base(node, MiraRiaCommand.GetProtocolVersion) { }
            /// <summary>
            /// If the request cannot be built, the result code set while building it is returned
            /// and nothing is sent.
            /// </summary>
            public override MiraRiaResultCode Request() { return BuildRequestObject() ? HttpGetRequest() : resultCode; }
        }

        internal static int Count(Stubs.Devices.Node device, string key)
        {
            string n;
            // A key the device never recorded counts as 0, so a first restart compares 0 with 1.
            return device.State.TryGetValue(key, out n) ? int.Parse(n) : 0;
        }

        static bool NearNow(string utc)
        {
            // The string is read with the invariant culture and turned into UTC before it is
            // compared with UtcNow; two minutes allows for clock drift and run time.
            return Math.Abs((DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) - DateTime.UtcNow).TotalMinutes) < 2;
        }

        [Fact]
        public void ControlCommandsChangeTheNode()
        {
            var slave1 = standIn.Device("slave1");
            var master = standIn.Device("master");

            // Taken before the command because earlier tests may already have restarted this
            // device.
            int restarts = Count(slave1, "Restarts");
            // Restart completes asynchronously, so it reports CompleteAsyncCmd rather than OK.
            Assert.Equal(MiraRiaResultCode.CompleteAsyncCmd, standIn.Run(new RestartSystem(standIn.Slave1)));
            Assert.Equal(restarts + 1, Count(slave1, "Restarts"));

            var start = new VideoControl(standIn.Master, VideoControlSubcommand.StartMaintenanceMode);
            Assert.Equal("Maintenance mode START", start.GetCommandDescription());
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(start));
            // Masking tests only bit 0x10, which start sets and stop clears, whatever the other
            // status bits hold.
            Assert.Equal(0x10, master.VideoStatus & 0x10);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new VideoControl(standIn.Master, VideoControlSubcommand.StopMaintenanceMode)));
            Assert.Equal(0, master.VideoStatus & 0x10);

            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new LedControl(standIn.Slave1, 5)));
            // The pattern is recorded as four zero-padded digits.
            Assert.Equal("0005", slave1.State["LedPattern"]);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new AvControl(standIn.Slave1, AvControl.Subcommand.VideoSaveFrame)));
            Assert.Equal("VideoSaveFrame", slave1.State["AvControl"]);
            var image = Path.GetTempFileName();
            File.WriteAllBytes(image, new byte[1000]);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new AvControl(standIn.Slave1, AvControl.Subcommand.UploadStandbyImage, image)));
            Assert.Equal("1000 bytes", slave1.State["UploadStandbyImage"]);
            File.Delete(image);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new StbControl(standIn.Slave1, StbControl.Commands.PlayFile) { CustomCommand = "a.mp4" }));
            // PlayFile with CustomCommand reaches the device as ".playfile" followed by the file
            // name.
            Assert.Equal(".playfile a.mp4", slave1.State["StbCommand"]);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new CECControl(standIn.Slave1, CECControl.Subcommand.Standby)));
            Assert.Equal("Standby", slave1.State["Cec"]);

            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new SetSystemTime(standIn.Master)));
            Assert.True(NearNow(master.State["SystemTime"]));
            // SetTimeInfoPacket is disposable, so it is run inside a using block.
            using (var time = new SetTimeInfoPacket(standIn.Master))
            {
                Assert.Equal(MiraRiaResultCode.OK, standIn.Run(time));
            }
            Assert.True(NearNow(master.State["TimeInformation"]));

            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new BasicAuthorization(standIn.Master)));
            Assert.Equal(AuthStatus.NoPassword, standIn.Master.AuthStatus);

            // Relayed through the master.
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new SetNodeSource(standIn.Slave2, standIn.Slave1.MacAddr)));
            // Slave2's source is set to slave1's MAC, recorded in colon form.
            Assert.Equal("00:11:22:33:44:66", standIn.Device("slave2").State["Source"]);

            var lone5 = standIn.Device("lone5");
            lone5.Config["0501"] = "9";
            // The value 9 is set first, so a reset to 0 shows the factory default really ran.
            Assert.Equal(MiraRiaResultCode.CompleteAsyncCmd, standIn.Run(new FactoryDefault(standIn.Node("lone5"))));
            Assert.Equal("0", lone5.Config["0501"]);

            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new DeleteNode(standIn.Node("lone6"))));
            Assert.DoesNotContain(standIn.Devices.Nodes, n => n.HostName == "lone6");
        }

        [Fact]
        public void RefusedCommandsGetTheDeviceErrors()
        {
            Assert.Equal(MiraRiaResultCode.CmdNotFound, standIn.Run(new GetProtocolVersion(standIn.Master)));
            // A custom command with no text is missing its body, and an unknown dot command is a
            // body error.
            Assert.Equal(MiraRiaResultCode.DataBodyMissing, standIn.Run(new StbControl(standIn.Slave1, StbControl.Commands.Custom)));
            Assert.Equal(MiraRiaResultCode.DataBodyError, standIn.Run(new StbControl(standIn.Slave1, StbControl.Commands.Custom) { CustomCommand = ".dance" }));
            // A source MAC that no node has gives NodeNotFound.
            Assert.Equal(MiraRiaResultCode.NodeNotFound, standIn.Run(new SetNodeSource(standIn.Slave1, new MacAddress("0A0B0C0D0E0F"))));
            // The checks happen in the constructors: subcommand 7 is not defined, and a
            // startup-image upload without a file is refused before anything is sent.
            Assert.Throws<ArgumentException>(() => new VideoControl(standIn.Master, (VideoControlSubcommand)7));
            Assert.Throws<InvalidOperationException>(() => new AvControl(standIn.Master, AvControl.Subcommand.UploadStartupImage));
        }
    }
}
