/*
 * Checks two byte-level helpers: the round trip of SystemInfo through ToBytes and Parse, and the
 * CRC16 function.
 */
using System.Text;
using WellaRio.Device;
using WellaRio.Util;
using Xunit;

namespace WellaRio.Tests
{
    public class UtilTests
    {
        [Fact]
        public void SystemInfoWithKoreanDescriptionSurvivesToBytesAndParse()
        {
            var system = new SystemInfo { Description = "게이트웨이 1층", DhcpEnable = true, IpAddress = "192.168.0.10", SubnetMask = "255.255.255.0", GatewayAddress = "192.168.0.1" };

            var parsed = new SystemInfo();
            // MacAddress is never set, so it parses back as all zeros. The Korean text shows the
            // description encoding is not limited to ASCII.
            Assert.True(parsed.Parse(system.ToBytes(), 0));

            Assert.Equal("게이트웨이 1층", parsed.Description);
            Assert.True(parsed.DhcpEnable);
            Assert.Equal("192.168.0.10", parsed.IpAddress);
            Assert.Equal("255.255.255.0", parsed.SubnetMask);
            Assert.Equal("192.168.0.1", parsed.GatewayAddress);
            Assert.Equal("00:00:00:00:00:00", parsed.MacAddress);
            Assert.Equal(string.Empty, parsed.ValidateAll());
        }

        [Fact]
        public void Crc16OfCheckStringIsModbusCrc()
        {
            // 0x4B37 is the standard check value of CRC-16/MODBUS for the ASCII digits 1 to 9.
            Assert.Equal(0x4B37, Functions.CRC16(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
