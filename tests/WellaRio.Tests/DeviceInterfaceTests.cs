/*
 * Runs each device task of the client against an in-process Gateway on the loopback address. xUnit
 * builds a new instance of this class for every test, so each test gets a fresh Gateway with
 * default settings on its own port, and Dispose closes it. SearchAndLoad runs the load sequence
 * (search, then each gate by index, then the route table), and most tests start from its result.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BravanixDevice;
using WellaRio.Comm;
using WellaRio.Comm.Types;
using WellaRio.Device;
using WellaRio.Device.Types;
using Xunit;

namespace WellaRio.Tests
{
    /// <summary>
    /// Each task of the program as MainWindow calls DeviceInterface for it, against the device stand-in on the loopback address
    /// </summary>
    public class DeviceInterfaceTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free UDP port, which Gateway.Port reads back. The gate count
        /// of 4 is what LoadDevice and WatchStatus expect.
        /// </summary>
        private readonly Gateway gateway = new Gateway(IPAddress.Loopback, 0, 4);
        private readonly DeviceInterface comm;

        public DeviceInterfaceTests()
        {
            gateway.Start();
            comm = new DeviceInterface(gateway.Port) { SearchType = SearchType.Unicast, BindingAddress = "127.0.0.1", TargetAddress = "127.0.0.1" };
        }

        public void Dispose()
        {
            gateway.Stop();
        }

        private async Task<DeviceConfig> SearchAndLoad()
        {
            var list = new ObservableCollection<DeviceConfig>();
            Assert.Equal(CommResult.Success, await comm.Search(list, 3000));
            var device = Assert.Single(list);

            // GateCount comes from the first byte of the Gateway's system record, so with 4 gates
            // the loop asks for indexes 0 to 3.
            device.GateList = new GateConfig[device.SystemInfo.GateCount];
            for (int i = 0; i < device.GateList.Length; i++)
            {
                var gate = await comm.GetGateConfig(device.ActualMacAddress, i, 1000);
                Assert.Equal(CommResult.Success, gate.Item1);
                device.GateList[i] = gate.Item2;
                device.GateList[i].Parent = device;
            }

            // A fresh Gateway's route record is just a zero count byte, so this first load gives
            // an empty list.
            var routes = await comm.GetRouteTable(device.ActualMacAddress, 1000);
            Assert.Equal(CommResult.Success, routes.Item1);
            device.RouteTableList = new ObservableCollection<RouteTable>(routes.Item2);
            return device;
        }

        [Fact]
        public async Task FindDevice()
        {
            var list = new ObservableCollection<DeviceConfig>();
            Assert.Equal(CommResult.Success, await comm.Search(list, 3000));

            var device = Assert.Single(list);
            Assert.Equal("BRAVANIX-3204", device.SystemInfo.Model);
            Assert.Equal("v1.03", device.SystemInfo.Version);
            Assert.Equal("BRAVANIX stand-in", device.SystemInfo.Description);
            Assert.Equal("00:1B:7A:32:00:01", device.ActualMacAddressString);
            // The Gateway copies its bind address into the network block of its system record, so
            // the loopback address comes back as the device IP.
            Assert.Equal("127.0.0.1", device.ActualIpAddress);
        }

        [Fact]
        public async Task LoadDevice()
        {
            var device = await SearchAndLoad();

            Assert.Equal(4, device.GateList.Length);
            Assert.Equal(503, device.GateList[1].TcpPort);
            Assert.Equal(SerialBaudrate.BPS_9600, device.GateList[1].Baudrate);
            Assert.Empty(device.RouteTableList);
            Assert.Equal(string.Empty, device.ValidateAll());
        }

        [Fact]
        public async Task SaveToDevice()
        {
            var device = await SearchAndLoad();
            device.SystemInfo.Description = "라인 2";
            device.SystemInfo.IpAddress = "10.1.2.3";
            // Switching to SerialMaster is expected to force the protocol to Tcp, as GateRules
            // shows, and the reload below checks that this survives writing.
            device.GateList[0].Mode = GateMode.SerialMaster;
            device.GateList[0].TcpPort = 5020;
            device.GateList[3].Parity = SerialParity.Parity_Even;
            device.GateList[3].Timeout = 2500;
            device.RouteTableList.Add(new RouteTable { StartID = 1, EndID = 10, IP = "10.1.2.50", Port = 502 });
            device.RouteTableList.Add(new RouteTable { StartID = 11, EndID = 20, IP = "10.1.2.51", Port = 503 });

            Assert.Equal(string.Empty, device.ValidateAll());
            Assert.Equal(CommResult.Success, await comm.SetSystemInfo(device.SystemInfo, device.ActualMacAddress, 1000));
            for (int i = 0; i < device.GateList.Length; i++)
                Assert.Equal(CommResult.Success, await comm.SetGateConfig(device.GateList[i], device.ActualMacAddress, i, 1000));
            Assert.Equal(CommResult.Success, await comm.SetRouteTable(device.RouteTableList.ToList(), device.ActualMacAddress, 1000));
            // The Gateway only acknowledges SaveAndReset and keeps its settings in memory, so the
            // second load reads back what was written.
            Assert.Equal(CommResult.Success, await comm.SaveAndReset(device.ActualMacAddress));

            var saved = await SearchAndLoad();
            Assert.Equal("라인 2", saved.SystemInfo.Description);
            Assert.Equal("10.1.2.3", saved.SystemInfo.IpAddress);
            Assert.Equal(GateMode.SerialMaster, saved.GateList[0].Mode);
            Assert.Equal(ModbusProtocol.Tcp, saved.GateList[0].TcpProtocol);
            Assert.Equal(5020, saved.GateList[0].TcpPort);
            Assert.Equal(SerialParity.Parity_Even, saved.GateList[3].Parity);
            Assert.Equal(2500, saved.GateList[3].Timeout);
            // The Gateway keeps the count byte plus 12 bytes per route, so both routes return in
            // the order they were added.
            Assert.Equal(new[] { "1-10 10.1.2.50:502", "11-20 10.1.2.51:503" },
                saved.RouteTableList.Select(r => string.Format("{0}-{1} {2}:{3}", r.StartID, r.EndID, r.IP, r.Port)));
        }

        [Fact]
        public async Task UpdateFirmware()
        {
            var device = await SearchAndLoad();
            byte[] firm = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();

            Assert.Equal(CommResult.Success, await comm.ReadyFirmwareUpdate(device.ActualMacAddress, firm.Length, 1000));
            Assert.Equal(CommResult.Success, await comm.SendFirmwareData(device.ActualMacAddress, firm, 1000));
            // The Gateway accepts the finish only if the stated length, the count of bytes
            // received and the 16-bit byte sum all match its buffer.
            Assert.Equal(CommResult.Success, await comm.FinishFirmwareUpdate(device.ActualMacAddress, firm, 3000));

            // Byte 2000 holds 2000 * 7 mod 256 = 176, and raising it to 177 changes only the sum.
            // The length and the received count still match, so the Gateway reports failure.
            firm[2000]++;
            Assert.Equal(CommResult.FailedUpdateFirm, await comm.FinishFirmwareUpdate(device.ActualMacAddress, firm, 3000));
        }

        [Fact]
        public async Task WatchStatus()
        {
            var device = await SearchAndLoad();

            // The status copies 19 bytes from the MAC onward out of the system record, so MAC and
            // IP match the search result. Its per-gate part is zeros, sized by the 4 gates.
            var status = await comm.GetDeviceStatus(device.ActualMacAddress, 1000);

            Assert.Equal(CommResult.Success, status.Item1);
            Assert.Equal("127.0.0.1", status.Item2.IpAddress);
            Assert.Equal("00:1B:7A:32:00:01", status.Item2.MacAddress);
            Assert.Equal(4, status.Item2.GateStatus.Count);
        }

        [Fact]
        public async Task ResetDevice()
        {
            Assert.Equal(CommResult.Success, await comm.DeviceReset());
        }

        [Fact]
        public async Task UnansweredOrRefusedRequestsFail()
        {
            var device = await SearchAndLoad();

            // The Gateway drops a request for a different non-zero MAC, so the call waits out its
            // 1000 ms and gives NotResponse.
            var other = await comm.GetGateConfig(new byte[] { 0x00, 0x1B, 0x7A, 0x32, 0x00, 0x02 }, 0, 1000);
            Assert.Equal(CommResult.NotResponse, other.Item1);

            // Index 4 is past the last of the 4 gates, so the Gateway answers 0x01, expected as
            // FailedExecute.
            Assert.Equal(CommResult.FailedExecute, await comm.SetGateConfig(device.GateList[0], device.ActualMacAddress, 4, 1000));
        }
    }
}
