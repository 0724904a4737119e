/*
 * Checks the validation messages of devices, gates and routes. ValidateAll returns a message that
 * is empty when the rules pass, and the indexer gives the message for one named property.
 */
using WellaRio.Device;
using WellaRio.Device.Types;
using Xunit;

namespace WellaRio.Tests
{
    /// <summary>
    /// The validation rules that editing and saving rest on
    /// </summary>
    public class RuleTests
    {
        private static DeviceConfig NewDevice()
        {
            var device = new DeviceConfig();
            device.SystemInfo.MacAddress = "00:1B:7A:32:00:01";
            device.SystemInfo.IpAddress = "10.0.0.5";
            device.SystemInfo.SubnetMask = "255.255.255.0";
            device.SystemInfo.GatewayAddress = "10.0.0.1";
            // Two gates on distinct ports, each with a timeout inside 100 to 60000, so the fresh
            // device passes every rule.
            device.GateList = new[] { new GateConfig { Parent = device, TcpPort = 502, Timeout = 1000 }, new GateConfig { Parent = device, TcpPort = 503, Timeout = 1000 } };
            return device;
        }

        [Fact]
        public void ValidateAllRefusesBadAddressAndDuplicatePort()
        {
            var device = NewDevice();
            Assert.Equal(string.Empty, device.ValidateAll());

            device.SystemInfo.IpAddress = "10.0.5";
            Assert.Equal("Invalid IP Address", device.ValidateAll());

            device = NewDevice();
            device.GateList[1].TcpPort = 502;
            Assert.Equal("Duplicate port number", device.ValidateAll());
        }

        [Fact]
        public void GateRules()
        {
            var gate = NewDevice().GateList[0];
            gate.TcpProtocol = ModbusProtocol.Rtu;
            // Setting SerialMaster after Rtu resets the protocol to Tcp, so the order of these two
            // assignments matters.
            gate.Mode = GateMode.SerialMaster;
            Assert.Equal(ModbusProtocol.Tcp, gate.TcpProtocol);

            Assert.Equal(string.Empty, gate["Timeout"]);
            gate.Timeout = 99;
            Assert.Equal("100 ~ 60000", gate["Timeout"]);

            gate.Timeout = 1000;
            // Timeout is restored first so that the port error is the only one left for
            // ValidateAll to report.
            gate.TcpPort = 0;
            Assert.Equal("1 ~ 65535", gate.ValidateAll());
        }

        [Fact]
        public void RouteRules()
        {
            var route = new RouteTable { StartID = 5, EndID = 9, IP = "10.0.0.9", Port = 502 };
            Assert.Equal(string.Empty, route["StartID"] + route["EndID"] + route["IP"] + route["Port"]);

            // Each ID's bound follows the other ID. With StartID 10 above EndID 9, StartID may
            // only be 1 to 9 and EndID 10 to 247.
            route.StartID = 10;
            Assert.Equal("1 ~ 9", route["StartID"]);
            Assert.Equal("10 ~ 247", route["EndID"]);

            route = new RouteTable { StartID = 0, EndID = 248, IP = "10.0.0.256", Port = 65536 };
            // Out-of-range IDs still set the bounds: EndID 248 caps StartID at 248, and StartID 0
            // lowers EndID's floor to 0.
            Assert.Equal("1 ~ 248", route["StartID"]);
            Assert.Equal("0 ~ 247", route["EndID"]);
            Assert.Equal("Invalid Address", route["IP"]);
            Assert.Equal("1 ~ 65535", route["Port"]);
        }
    }
}
