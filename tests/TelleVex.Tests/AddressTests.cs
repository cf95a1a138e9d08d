/*
 * Checks parsing, formatting and conversion of MacAddress and IPAddressV4, the subnet tests on
 * IPAddressV4, and IpAddressMap's lookup against hand-added records and against this machine's own
 * interfaces.
 */
using Xunit;

namespace TelleVex.Tests
{
    public class AddressTests
    {
        [Fact]
        public void MacAddressParsesAndFormats()
        {
            MacAddress mac;
            Assert.True(MacAddress.TryParse("00-11-22-aa-bb-cc", out mac));
            // Dashes and lower case are accepted on input; output always uses colons and upper
            // case.
            Assert.Equal("00:11:22:AA:BB:CC", mac.ToString());
            Assert.Equal("001122AABBCC", mac.ToStringWithoutSeparator());
            // The six bytes pack with the first one highest: 00 11 22 AA BB CC read as one number.
            Assert.Equal(0x001122AABBCCL, mac.GetLong());
            Assert.Equal(mac, new MacAddress("001122AABBCC"));

            var bytes = new byte[8];
            // Writing at offset 1 of an 8-byte buffer and reading back from the same offset must
            // give the same address.
            mac.ConvertToByteArray(bytes, 1);
            var back = new MacAddress();
            back.ConvertFromByteArray(bytes, 1);
            Assert.Equal(mac, back);

            // Five groups fail and leave the out value null.
            Assert.False(MacAddress.TryParse("00:11:22:33:44", out mac));
            Assert.Null(mac);
            Assert.False(MacAddress.TryParse("00:11:22:33:44:GG", out mac));
        }

        [Fact]
        public void IPAddressV4ParsesFormatsAndMatchesNetworks()
        {
            IPAddressV4 ip;
            Assert.True(IPAddressV4.TryParse("192.168.10.20", out ip));
            Assert.Equal("192.168.10.20", ip.ToString());
            // The first octet lands in the high byte: 192, 168, 10, 20 are C0, A8, 0A, 14.
            Assert.Equal(0xC0A80A14u, ip.Address);
            Assert.Equal("192.168.10.255", ip.GetBroadcastAddress(IPAddressV4.Parse("255.255.255.0")).ToString());
            Assert.True(ip.IsInNetwork(IPAddressV4.Parse("192.168.10.1"), IPAddressV4.Parse("255.255.255.0")));
            Assert.False(ip.IsInNetwork(IPAddressV4.Parse("192.168.11.1"), IPAddressV4.Parse("255.255.255.0")));
            Assert.True(ip.IsInRange(IPAddressV4.Parse("192.168.10.1"), IPAddressV4.Parse("192.168.10.20")));

            // Covers an octet over 255, a leading zero, too few parts, empty and blank input, and
            // letters.
            foreach (var bad in new[] { "256.1.1.1", "01.2.3.4", "1.2.3", "", " ", "a.b.c.d" })
            {
                Assert.False(IPAddressV4.TryParse(bad, out ip));
            }
        }

        [Fact]
        public void IpAddressMapFindsListedNetworks()
        {
            var map = new IpAddressMap();
            map.Records.Add(new IpAddressRecord(IPAddressV4.Parse("10.1.2.3"), IPAddressV4.Parse("255.255.0.0")));
            Assert.True(map.IsInListedNetwork(IPAddressV4.Parse("10.1.200.7")));
            Assert.False(map.IsInListedNetwork(IPAddressV4.Parse("10.2.0.1")));

            // Loaded from this machine's interfaces, loopback is among them.
            Assert.True(map.LoadDirectAccessableList() > 0);
            Assert.True(map.IsInListedNetwork(IPAddressV4.Parse("127.0.0.1")));
            // Called with 60 it returns -1 rather than a count.
            Assert.Equal(-1, map.LoadDirectAccessableList(60));
        }
    }
}
