/*
 * Holds a device's editable configuration (system info, gates and a routing table) and the status
 * snapshot read back from it. ValidateAll checks the system settings first and then each gate,
 * returning the first error message it finds. The three route commands open a modal RouteDialog
 * against the shared RouteTableList, which the dialog reads to reject overlapping ID ranges. Edit
 * and remove act only when SelectedRoute is set. DeviceStatus.Parse decodes a status buffer field
 * by field, then reads one block of counters per gate.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WellaRio.Util;

namespace WellaRio.Device
{
    public class DeviceConfig : Notifier
    {
        public string ActualMacAddressString
        {
            get { return ActualMacAddress.MacToString(0); }
        }
        public string ActualIpAddress { get; set; }

        public SystemInfo SystemInfo { get; set; }
        public GateConfig[] GateList { get; set; }
        public ObservableCollection<RouteTable> RouteTableList { get; set; }

        private const int MAX_ROUTE_TABLE = 100;
        public byte[] ActualMacAddress = new byte[6];
        /// <summary>
        /// Returns the first non-empty message, so later errors stay hidden until earlier ones are
        /// fixed. The constructor does not set GateList, so it must be assigned before this is
        /// called or the loop throws.
        /// </summary>
        public string ValidateAll()
        {
            string msg = string.Empty;

            // check system
            if ((msg = SystemInfo.ValidateAll()) != string.Empty)
                return msg;

            // check gates
            foreach (var gate in GateList)
            {
                if ((msg = gate.ValidateAll()) != string.Empty)
                    return msg;
            }

            return string.Empty;
        }

        // constructor
        public DeviceConfig()
        {
            SystemInfo = new SystemInfo();
            RouteTableList = new ObservableCollection<RouteTable>();
        }

        // command
        public RelayCommand NewItemCommand
        {
            get
            {
                // Each read builds a new command object around the same handler.
                return new RelayCommand(NewItem);
            }
        }
        public RelayCommand EditItemCommand
        {
            get
            {
                return new RelayCommand(EditItem);
            }
        }
        public RelayCommand RemoveItemCommand
        {
            get
            {
                return new RelayCommand(RemoveItem);
            }
        }

        public RouteTable SelectedRoute { get; set; }

        /// <summary>
        /// Once the list holds MAX_ROUTE_TABLE (100) routes the command does nothing. The dialog
        /// works on a fresh RouteTable, which is added only if the user confirms with OK.
        /// </summary>
        private void NewItem(object obj)
        {
            if (RouteTableList.Count >= MAX_ROUTE_TABLE)
                return;

            // create new route
            var dialog = new View.RouteDialog();
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.Route = new RouteTable();
            dialog.RouteTableList = RouteTableList;

            // add new route
            if (dialog.ShowDialog() == true)
            {
                RouteTableList.Add(dialog.Route);
            }
        }

        private void EditItem(object obj)
        {
            if (SelectedRoute == null)
                return;

            // Marks the original so RouteDialog's overlap check skips it; otherwise the route
            // would always clash with its own unchanged range.
            SelectedRoute.Editing = true;

            // edit route
            var dialog = new View.RouteDialog();
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            // The dialog edits a clone, so Cancel leaves the selected route untouched; on OK only
            // the four fields below are copied back.
            dialog.Route = SelectedRoute.Clone();
            dialog.RouteTableList = RouteTableList;

            if (dialog.ShowDialog() == true)
            {
                SelectedRoute.StartID = dialog.Route.StartID;
                SelectedRoute.EndID = dialog.Route.EndID;
                SelectedRoute.IP = dialog.Route.IP;
                SelectedRoute.Port = dialog.Route.Port;
            }

            // Reset on both OK and Cancel so later dialogs check this route again.
            SelectedRoute.Editing = false;
        }

        private void RemoveItem(object obj)
        {
            if (SelectedRoute == null)
                return;

            RouteTableList.Remove(SelectedRoute);
        }
    }


    public class GateStatus
    {
        public string Name { get; set; }
        public ulong RxBytes { get; set; }
        public ulong TxBytes { get; set; }
        public uint RxFrames { get; set; }
        public uint TxFrames { get; set; }
    }
    public class DeviceStatus
    {
        public uint LifeTime { get; set; }
        public int GateCount { get; set; }
        public string MacAddress { get; set; }
        public bool EnableDHCP { get; set; }
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string GatewayAddress { get; set; }
        public List<GateStatus> GateStatus { get; set; }
        

        // parser
        public bool Parse(byte[] data, int offset)
        {
            try
            {
                // Reads the fields in wire order; each helper or increment moves offset past what
                // it consumed.
                LifeTime = data.GetUInt32(ref offset);
                // A single byte, so 0 to 255 gates.
                GateCount = data[offset++];
                MacAddress = data.MacToString(offset); offset += 6;

                EnableDHCP = (data[offset++] != 0);
                // The device sends each IPv4 address in reverse byte order, so bytes 01 00 A8 C0
                // become 192.168.0.1.
                IpAddress = new System.Net.IPAddress(data.Skip(offset).Take(4).Reverse().ToArray()).ToString(); offset += 4;
                SubnetMask = new System.Net.IPAddress(data.Skip(offset).Take(4).Reverse().ToArray()).ToString(); offset += 4;
                GatewayAddress = new System.Net.IPAddress(data.Skip(offset).Take(4).Reverse().ToArray()).ToString(); offset += 4;
                // Skips 20 bytes that are not decoded, ahead of the per-gate blocks.
                offset += 20;

                GateStatus = new List<GateStatus>();
                for (int i = 0; i < GateCount; i++)
                {
                    var status = new GateStatus();
                    // Names are 1-based: the first block becomes "Gate 1".
                    status.Name = string.Format("Gate {0}", i + 1);
                    status.RxBytes = data.GetUInt64(ref offset);
                    status.TxBytes = data.GetUInt64(ref offset);
                    status.RxFrames = data.GetUInt32(ref offset);
                    status.TxFrames = data.GetUInt32(ref offset);
                    GateStatus.Add(status);
                }
                return true;
            }
            catch { }
            // Any read past the end of data lands here. Fields and GateStatus entries assigned
            // before the failure keep their partial values.
            return false;
        }

    }
}
