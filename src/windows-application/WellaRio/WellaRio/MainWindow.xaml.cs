/*
 * Main window that holds one DeviceInterface on UDP port 50080 and the single DeviceConfig
 * currently being edited. Search opens DeviceSearch on that shared interface, then reads each gate
 * and the route table of the chosen device and binds them to option pages built up front. Save
 * writes the system info, gates and routes back and ends with SaveAndReset. Firmware update checks
 * a .bin header before a three-step upload. SelectedPageType chooses the page shown in FramePage,
 * and a polling loop started on load refreshes the status page roughly once a second while that
 * page is shown.
 */
using WellaRio.Comm;
using WellaRio.Comm.Types;
using WellaRio.Device;
using WellaRio.Util;
using WellaRio.View;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WellaRio
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Number of gate pages built up front. Gate pages past the device's GateCount get a null
        /// DataContext after a search.
        /// </summary>
        const int GATE_MAX = 8;  //最大8組閘道

        private DeviceInterface comm;
        private const int CONFIG_UDP_PORT = 50080;
        private const ushort PRODUCT_CODE = 42780;
        /// <summary>
        /// The device being edited. It is null until a search succeeds and is set back to null when
        /// loading its details fails, which makes Save, firmware update and status polling do
        /// nothing.
        /// </summary>
        private DeviceConfig Device;

        /// <summary>
        /// Set only through Start/StopStatusMonitoring from UpdateOptionView, and read by
        /// StatusMonitoringTask on each pass.
        /// </summary>
        private bool status_monitoring;



        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsAdmin
        {
            get { return false; }
        }

        private Page _FramePage;
        public Page FramePage
        {
            get { return _FramePage; }
            set
            {
                // Raises PropertyChanged only when the page actually changes.
                if (!object.Equals(_FramePage, value))
                {
                    _FramePage = value;
                    OnPropertyChanged();
                }
            }
        }

        private Types.PageType _SelectedPageType;
        public Types.PageType SelectedPageType
        {
            get { return _SelectedPageType; }
            set
            {
                // Every assignment re-runs UpdateOptionView, even with the same value, so
                // reselecting a gate page re-checks it against the current device.
                _SelectedPageType = value;
                OnPropertyChanged();

                UpdateOptionView();
            }
        }



        private SystemOptionView SystemOptionV;
        private GateOptionView[] GateOptionV;
        private RouteTableView RouteTableV;
        private StatusView StatusV;
        private NotSupportedView NotSupportedV;


        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            this.Loaded += MainWindow_Loaded;

            Title = Title + " - v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Created once and shared with DeviceSearch, so the search mode and addresses chosen
            // there carry over to later commands.
            comm = new DeviceInterface(CONFIG_UDP_PORT);

            SystemOptionV = new SystemOptionView();
            GateOptionV = new GateOptionView[GATE_MAX];
            for (int i = 0; i < GateOptionV.Length; i++)
                GateOptionV[i] = new GateOptionView();
            RouteTableV = new RouteTableView();
            StatusV = new StatusView();
            NotSupportedV = new NotSupportedView();

            // Comes last, after all views exist, because the setter immediately assigns FramePage
            // to SystemOptionV.
            SelectedPageType = Types.PageType.System;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the endless polling loop without awaiting it. Its code runs on the UI thread
            // between awaits.
            StatusMonitoringTask();
        }

        private void Message(string msg)
        {
            MessageBox.Show(this,
                    msg,
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
        }

        private void ErrorMessage(string msg)
        {
            MessageBox.Show(this,
                    msg,
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            DeviceSearch dlg = new DeviceSearch();
            dlg.Owner = this;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.comm = comm;

            int gate_count = 0;

            // Device details are fetched only after the dialog returns true with a device. Gates
            // are read one at a time by index, then the route table, each addressed by the
            // device's MAC. Any failed read clears Device and returns before the views are
            // rebound, so the pages keep their earlier DataContext.
            if (dlg.ShowDialog() == true)
            {
                Device = dlg.SelectedDevice;
                if (Device != null)
                {
                    // Later requests go straight to the found device's own IP.
                    comm.TargetAddress = Device.ActualIpAddress;

                    //FETCH GATE 
                    gate_count = Device.SystemInfo.GateCount;
                    Device.GateList = new GateConfig[gate_count];
                    for (int i = 0; i < gate_count; i++)
                    {
                        var gate_result = await comm.GetGateConfig(Device.ActualMacAddress, i, 1000);
                        if (gate_result.Item1 != CommResult.Success)
                        {
                            Device = null;
                            ErrorMessage("Failed get device information");
                            return;
                        }
                        Device.GateList[i] = gate_result.Item2;
                        Device.GateList[i].Parent = Device;
                    }

                    //FETCH ROUTE TABLE
                    var route_result = await comm.GetRouteTable(Device.ActualMacAddress, 1000);
                    if (route_result.Item1 != CommResult.Success)
                    {
                        Device = null;
                        ErrorMessage("Failed get device information");
                        return;
                    }
                    Device.RouteTableList = new ObservableCollection<RouteTable>();
                    for (int i = 0; i < route_result.Item2.Count; i++)
                        Device.RouteTableList.Add(route_result.Item2[i]);

                    //SET VIEW
                    SystemOptionV.DataContext = Device;
                    for (int i = 0; i < gate_count; i++)
                        GateOptionV[i].DataContext = Device.GateList[i];
                    // Unbinds the pages for gates the device lacks; for example, GateCount 4
                    // leaves GateOptionV[4] to [7] with a null DataContext.
                    for (int i = gate_count; i < GATE_MAX; i++)
                        GateOptionV[i].DataContext = null;
                    RouteTableV.DataContext = Device;
                }
            }

            return;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            string fail_msg = "Failed save to device configuration";

            if (Device == null)
                return;

            // ValidateAll returns an empty string when everything passes. Any other text stops the
            // save before anything is sent.
            if (Device.ValidateAll() != string.Empty)
            {
                ErrorMessage("Please check input data");
                return;
            }

            if (await comm.SetSystemInfo(Device.SystemInfo, Device.ActualMacAddress, 1000) != CommResult.Success)
            {
                ErrorMessage(fail_msg);
                return;
            }

            // The MAC text may use colons or dashes and any case; for example, 00:1a:2b:3c:4d:5e
            // becomes 001A2B3C4D5E and parses to six bytes.
            byte[] system_info_mac = PhysicalAddress.Parse(
                    Device.SystemInfo.MacAddress.Replace(":", "").Replace("-", "").ToUpper()).GetAddressBytes();

            // SetSystemInfo was addressed to the old MAC. If it changed the MAC, the later calls
            // must use the new one, so the six bytes are copied into ActualMacAddress in place.
            if (!Device.ActualMacAddress.SequenceEqual(system_info_mac))
            {
                Array.Copy(system_info_mac, Device.ActualMacAddress, 6);
            }

            // Each step stops at the first failure, and settings already sent by earlier steps
            // stay on the device.
            for (int i = 0; i < Device.GateList.Length; i++)
            {
                if (await comm.SetGateConfig(Device.GateList[i], Device.ActualMacAddress, i, 1000) != CommResult.Success)
                {
                    ErrorMessage(fail_msg);
                    return;
                }
            }

            if (await comm.SetRouteTable(Device.RouteTableList.ToList(), Device.ActualMacAddress, 1000) != CommResult.Success)
            {
                ErrorMessage(fail_msg);
                return;
            }

            // Sent only after every section has been written.
            if (await comm.SaveAndReset(Device.ActualMacAddress) != CommResult.Success)
            {
                ErrorMessage(fail_msg);
                return;
            }

            Message("Success save to device configuration");
        }

        /// <summary>
        /// Reads the whole chosen .bin file and checks its 64-byte header against this product and
        /// the loaded device. It then uploads only the bytes after the header.
        /// </summary>
        private async void FirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (Device == null)
                return;

            OpenFileDialog dlg = new OpenFileDialog()
            {
                DefaultExt = "bin",
                Multiselect = false,
                Filter = "Firmware binary file (*.bin)|*.bin"
            };

            if (dlg.ShowDialog() != true)
                return;

            byte[] allbytes;
            // Any exception while opening or reading the file ends in the same error message.
            try
            {
                var fs = System.IO.File.Open(dlg.FileName, System.IO.FileMode.Open);
                var reader = new System.IO.BinaryReader(fs);
                allbytes = reader.ReadBytes((int)fs.Length);
                reader.Close();
                fs.Close();
            }
            catch
            {
                ErrorMessage("Failed load file");
                return;
            }

            // A file shorter than the 64-byte header is rejected before any field is read.
            if (allbytes.Length < 64)
            {
                ErrorMessage("Invalid binary file");
                return;
            }

            //firmware header 64 bytes, 0-1 pid, 2-3 model, 10-11 crc
            byte[] header_img = allbytes.Take(64).ToArray();
            byte[] firm_data = allbytes.Skip(64).ToArray();

            // BitConverter reads in the machine's byte order, which is little-endian on usual
            // Windows hosts.
            var pid = BitConverter.ToUInt16(header_img, 0);
            var model = BitConverter.ToUInt16(header_img, 2);
            var crc = BitConverter.ToUInt16(header_img, 10);

            // The PID must equal PRODUCT_CODE. The CRC16 of the bytes after the header must also
            // match the stored value; the header is not part of the checksum.
            if (pid != PRODUCT_CODE || crc != Functions.CRC16(firm_data))
            {
                ErrorMessage("Invalid binary file");
                return; //file header error
            }


            // The model field is compared with the device's gate count, so the file must be built
            // for that gate count.
            if (Device.SystemInfo.GateCount != model)
            {
                ErrorMessage("Selected file is other model file");
                return;  //file header model check fail
            }

            // The upload runs in order: announce the payload length, send the data, then finish
            // with the full data again and 3000 in place of 1000. A failure at any step reports
            // that step's number and stops.
            if ((await comm.ReadyFirmwareUpdate(Device.ActualMacAddress, firm_data.Length, 1000)) != CommResult.Success)
            {
                ErrorMessage("Failed firmware update [1]");
                return;
            }

            if ((await comm.SendFirmwareData(Device.ActualMacAddress, firm_data, 1000)) != CommResult.Success)
            {
                ErrorMessage("Failed firmware update [2]");
                return;
            }

            if ((await comm.FinishFirmwareUpdate(Device.ActualMacAddress, firm_data, 3000)) != CommResult.Success)
            {
                ErrorMessage("Failed firmware update [3]");
                return;
            }

            Message("Success firmware update");
            return;
        }


        /// <summary>
        /// Returns true when a device is loaded and ch is at most its GateCount; for example,
        /// GateCount 4 allows pages 2 to 4 and sends 5 to 8 to NotSupportedV.
        /// </summary>
        private bool CheckGateChannel(int ch)
        {
            if (Device == null)
                return false;

            if (Device.SystemInfo.GateCount < ch)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Maps the selected page type to a page. Monitoring stops first whenever the status page
        /// was showing and starts again only when Status is chosen, so reselecting Status turns it
        /// off and straight back on. Gate1 is shown with no device check.
        /// </summary>
        private void UpdateOptionView()
        {
            if (FramePage == StatusV)
                StopStatusMonitoring();

            if (SelectedPageType == Types.PageType.System)
            {
                FramePage = SystemOptionV;
            }
            else if (SelectedPageType == Types.PageType.Gate1)
            {
                FramePage = GateOptionV[0];
            }
            else if (SelectedPageType == Types.PageType.Gate2)
            {
                FramePage = (CheckGateChannel(2)) ? GateOptionV[1] : (Page)NotSupportedV;
            }
            else if (SelectedPageType == Types.PageType.Gate3)
            {
                FramePage = (CheckGateChannel(3)) ? GateOptionV[2] : (Page)NotSupportedV;
            }
            else if (SelectedPageType == Types.PageType.Gate4)
            {
                FramePage = (CheckGateChannel(4)) ? GateOptionV[3] : (Page)NotSupportedV;
            }
            else if (SelectedPageType == Types.PageType.Gate5)
            {
                FramePage = (CheckGateChannel(5)) ? GateOptionV[4] : (Page)NotSupportedV;
            }
            else if (SelectedPageType == Types.PageType.Gate6)
            {
                FramePage = (CheckGateChannel(6)) ? GateOptionV[5] : (Page)NotSupportedV;
            }
            else if (SelectedPageType == Types.PageType.Gate7)
            {
                FramePage = (CheckGateChannel(7)) ? GateOptionV[6] : (Page)NotSupportedV;
            }
            else if (SelectedPageType == Types.PageType.Gate8)
            {
                FramePage = (CheckGateChannel(8)) ? GateOptionV[7] : (Page)NotSupportedV;
            }
            else if (SelectedPageType == Types.PageType.RouteTable)
            {
                FramePage = RouteTableV;
            }
            else if (SelectedPageType == Types.PageType.Status)
            {
                FramePage = StatusV;
                StartStatusMonitoring();
            }
            else
            {
                throw new Exception("Error PageType");
            }
        }



        private void StartStatusMonitoring()
        {
            status_monitoring = true;
        }
        private void StopStatusMonitoring()
        {
            status_monitoring = false;
        }

        /// <summary>
        /// Polls the loaded device's status while the status page is shown. A failed poll binds a
        /// placeholder that shows "Failed get status" in place of the last good values.
        /// </summary>
        private async void StatusMonitoringTask()
        {
            while (true)
            {
                if (status_monitoring && Device != null)
                {
                    var result = await comm.GetDeviceStatus(Device.ActualMacAddress, 1000);
                    if (result.Item1 == CommResult.Success)
                        StatusV.DataContext = result.Item2;
                    else
                    {
                        string na = "Failed get status";
                        StatusV.DataContext =
                            new DeviceStatus() { LifeTime = 0, MacAddress = na, IpAddress = na, SubnetMask = na, GatewayAddress = na };
                    }
                }

                // The delay runs on every pass, polling or not, so each poll starts about a second
                // after the previous one ended.
                await Task.Delay(1000);
            }
        }
    }
}
