using System.Linq;
using TelleVex.MiraRia;
using Xunit;

namespace TelleVex.Tests
{
    [Collection("StandIn")]
    public class ConfigurationTests
    {
        /// <summary>
        /// A collection fixture, so devices keep changes made by earlier tests in the "StandIn"
        /// collection.
        /// </summary>
        private readonly StandIn standIn;

        public ConfigurationTests(StandIn standIn) { this.standIn = standIn; }

        [Fact]
        public void ListReadAndWriteTheNodesSettings()
        {
            var list = new GetConfigList(standIn.Slave1);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(list));
            // VarId is parsed from the record's hex field, so "0403" arrives as 0x0403.
            var hostName = list.Items.Single(i => i.VarId == 0x0403);
            Assert.Equal("Host Name", hostName.Label);
            Assert.IsType<ConfigHostnameStringItemRange>(hostName.Range);
            // A record typed ENUM comes out as VideoModeEnum for this id, so the type depends on
            // the id as well as the type field.
            Assert.Equal(ConfigItemValueType.VideoModeEnum, list.Items.Single(i => i.VarId == 0x5044).Type);
            // Records that fail to parse become null entries, so this proves every record from the
            // node parsed.
            Assert.True(list.Items.All(i => i != null));

            var data = new GetConfigData(standIn.Slave1);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(data));
            Assert.Contains("0403=slave1", data.RawResultString);

            var set = new SetConfigData(standIn.Slave1);
            // The body is one hex id and value per line, each ended with CRLF.
            set.SetConfigDataString("0501=7\r\n0601=1\r\n");
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(set));
            Assert.Equal("7", standIn.Device("slave1").Config["0501"]);

            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new SetHostname(standIn.Node("lone7"), "cam7")));
            Assert.Equal("cam7", standIn.Device("cam7").Config["0403"]);

            // Values the node refuses: out of range, and no such setting.
            var bad = new SetConfigData(standIn.Slave1);
            bad.SetConfigDataString("0501=999\r\n");
            // The same request object is reused with a new body; neither an out-of-range value nor
            // an unknown id is accepted.
            Assert.Equal(MiraRiaResultCode.DataBodyError, standIn.Run(bad));
            bad.SetConfigDataString("7777=1\r\n");
            Assert.Equal(MiraRiaResultCode.DataBodyError, standIn.Run(bad));
            // The earlier value 7 survives both refused writes.
            Assert.Equal("7", standIn.Device("slave1").Config["0501"]);
        }

        static ConfigItem Parse(string record)
        {
            var item = new ConfigItem();
            // The record is passed as the message, so a failure names the record that did not
            // parse.
            Assert.True(item.ParseConfigRecord(record.Split(',')), record);
            return item;
        }

        [Fact]
        public void ConfigRecordsParseIntoTypedItems()
        {
            // Fields are id, label, type, target models, two permission fields, then range bounds:
            // "TR" gives TX|RX, and "RWI" with "R" gives Read|Write|Index plus BulkRead, with
            // lengths 1 to 16.
            var item = Parse("0403,Host Name,STR,TR,RWI,R,1,16");
            Assert.Equal(0x0403u, item.VarId);
            Assert.Equal(ConfigItemValueType.String, item.Type);
            Assert.Equal(ConfigTargetModels.TX | ConfigTargetModels.RX, item.TargetModel);
            Assert.Equal(ConfigItemPermission.Read | ConfigItemPermission.Write | ConfigItemPermission.Index | ConfigItemPermission.BulkRead, item.Permission);
            Assert.True(item.IsApplicableModel(NodeType.RX));
            Assert.False(item.IsApplicableModel(NodeType.BR));

            // Records with no range fields still parse; STR on id 3019 becomes WepKey, and ENUM on
            // id 50EA becomes VideoModeEnumX5.
            Assert.Equal(ConfigItemValueType.Ipv4, Parse("0102,IP,IPAD,T,RW,RW").Type);
            Assert.Equal(ConfigItemValueType.WepKey, Parse("3019,WEP,STR,T,W,W,0,27").Type);
            Assert.Equal(ConfigItemValueType.VideoModeEnumX5, Parse("50EA,Mode,ENUM,T,RW,RW,3,a,1,2").Type);

            // Too few fields, a non-hex id and an unknown type each make parsing fail.
            Assert.False(new ConfigItem().ParseConfigRecord("0403,Host,STR,T,RW".Split(',')));
            Assert.False(new ConfigItem().ParseConfigRecord("XYZ,Host,INT,T,RW,RW,0,1".Split(',')));
            Assert.False(new ConfigItem().ParseConfigRecord("0403,Host,FLOAT,T,RW,RW,0,1".Split(',')));

            var csv = new CsvReader();
            // The first line is not a record; the broken record stays in the array as null, so the
            // length matches the record count.
            csv.LoadString("20\r\n0106,Apply,INT,T,W,W,0,1\r\n0107,Broken,FLOAT,T,W,W\r\n");
            var items = ConfigItem.CreateConfigItemArrFromCsvr(csv);
            Assert.Equal(2, items.Length);
            Assert.Equal(0x0106u, items[0].VarId);
            Assert.Null(items[1]);
        }

        /// <summary>
        /// Each case gives one accepted and one refused value: INT 0 to 1 refuses 2, DWORD 0 to 255
        /// takes hex 0x10 but refuses 300 and zz, and STR length 1 to 16 refuses empty. The host
        /// name refuses a dot, the PIN refuses a letter, and a two-label ENUM refuses 2. The
        /// video-mode ENUM with two presets takes 0 and 2 but refuses -1 and 3, IPV4 refuses three
        /// parts, and the WEP key takes five characters but not four.
        /// </summary>
        [Theory]
        [InlineData("0106,Apply,INT,T,W,W,0,1", "1", "2")]
        [InlineData("0501,Group,DWORD,T,RW,RW,0,255", "0x10", "300")]
        [InlineData("0501,Group,DWORD,T,RW,RW,0,255", "0", "zz")]
        [InlineData("0404,Label,STR,T,RW,RW,1,16", "abc", "")]
        [InlineData("0403,Host Name,STR,T,RW,RW,1,16", "cam-1", "a.b")]
        [InlineData("5074,PIN,STR,T,RW,RW,4,5", "1234", "12a4")]
        [InlineData("0601,Language,ENUM,R,RW,RW,2,English,Japanese", "1", "2")]
        [InlineData("5044,Video Mode,ENUM,T,RW,RW,6,1080p60,5,8000,720p60,5,4000", "2", "-1")]
        [InlineData("5044,Video Mode,ENUM,T,RW,RW,6,1080p60,5,8000,720p60,5,4000", "0", "3")]
        [InlineData("0102,IP Address,IPV4,T,RW,RW", "10.0.0.1", "10.0.0")]
        [InlineData("3019,WEP Key,STR,T,W,W,0,27", "abcde", "abcd")]
        public void EachRangeValidates(string record, string valid, string invalid)
        {
            var item = Parse(record);
            Assert.True(item.ValidateValue(valid));
            Assert.False(item.ValidateValue(invalid));
        }

        [Fact]
        public void ValuesShowAsTheirLabels()
        {
            var language = Parse("0601,Language,ENUM,R,RW,RW,2,English,Japanese");
            // An index with a label shows as that label; an index out of range shows as the number
            // itself.
            Assert.Equal("Japanese", language.ValueToString("1"));
            Assert.Equal("5", language.ValueToString("5"));
            Assert.Equal("-1", language.ValueToString("-1"));
            var mode = Parse("5044,Video Mode,ENUM,T,RW,RW,6,1080p60,5,8000,720p60,5,4000");
            // Index 0 of a video-mode list is Custom and the presets follow, so 2 is the second
            // preset, 720p60.
            Assert.Equal("Custom", mode.ValueToString("0"));
            Assert.Equal("720p60", mode.ValueToString("2"));
            // The preset is found by its two numbers: 720p60 holds 5 and 4000, so the search
            // returns 2.
            Assert.Equal(2, ((ConfigVideoModeEnumItemRange)mode.Range).FindPresetIndex("4000", "5"));
            Assert.Equal("720p60", ((ConfigEnumItemRange)mode.Range).GetEnumString("2"));
            // Escaped bytes in a WEP key show as their hex digits, so \x41\x42 becomes 4142.
            Assert.Equal("4142", Parse("3019,WEP Key,STR,T,W,W,0,26").ValueToString("\\x41\\x42"));
        }
    }
}
