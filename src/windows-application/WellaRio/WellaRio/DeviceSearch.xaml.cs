/*
 * Dialog that lets the user pick which local IPv4 address to send from, choose broadcast or
 * unicast search, run a device search through the shared DeviceInterface and pick one result. The
 * caller must assign comm before the window loads. On load the dialog copies comm's search
 * settings into its bound properties and keeps a backup of them. Search writes the chosen settings
 * into comm before it runs. Cancel puts the backed-up values back, while OK keeps the new settings
 * and leaves the choice in SelectedDevice.
 */
using WellaRio.Comm;
using WellaRio.Comm.Types;
using WellaRio.Device;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WellaRio
{
    /// <summary>
    /// DeviceSearch.xaml 的互動邏輯
    /// </summary>
    public partial class DeviceSearch : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared with the owner window and changed in place. It must be set before the window
        /// loads, because DeviceSearch_Loaded reads it straight away.
        /// </summary>
        public DeviceInterface comm;
        /// <summary>
        /// These three values are comm's settings as they were at load. They are written back when
        /// the dialog ends without a selection being accepted.
        /// </summary>
        private SearchType backup_search_type;
        private string backup_binding_ip;
        private string backup_search_ip;


        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private SearchType _SearchType;

        public SearchType SearchType
        {
            get { return _SearchType; }
            set
            {
                _SearchType = value;
                OnPropertyChanged();
            }
        }

        private string _SelectedBindingIp;
        public string SelectedBindingIp
        {
            get { return _SelectedBindingIp; }
            set
            {
                _SelectedBindingIp = value;
                OnPropertyChanged();
            }
        }

        private string _SearchIp;
        public string SearchIp
        {
            get { return _SearchIp; }
            set
            {
                _SearchIp = value;
                OnPropertyChanged();
            }
        }


        public ObservableCollection<string> BindingIpList { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<DeviceConfig> SearchList { get; set; } = new ObservableCollection<DeviceConfig>();
        public DeviceConfig SelectedDevice { get; set; }
        private bool _Searching;
        public bool Searching
        {
            get { return _Searching; }
            set
            {
                _Searching = value;
                OnPropertyChanged();
            }
        }


        public DeviceSearch()
        {
            InitializeComponent();
            this.DataContext = this;

            this.Loaded += DeviceSearch_Loaded;
        }

        /// <summary>
        /// Rebuilds BindingIpList from adapters that are up and not loopback, adding each of their
        /// IPv4 unicast addresses. It returns false when no address qualifies, which leaves the
        /// list empty. Otherwise it keeps the previous selection if that address is still listed,
        /// or else picks the first entry.
        /// </summary>
        private bool UpdateNicList()
        {
            var backup = SelectedBindingIp;

            BindingIpList.Clear();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var addr = unicast.Address;
                    if (addr.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    // Keeps only entries whose IPv4Mask has the same byte count as the address
                    // itself.
                    if (addr.GetAddressBytes().Length != unicast.IPv4Mask.GetAddressBytes().Length)
                        continue;

                    BindingIpList.Add(string.Format("{0}", addr));
                }
            }

            if (BindingIpList.Count > 0)
            {
                if (BindingIpList.Contains(backup))
                    SelectedBindingIp = backup;
                else
                    SelectedBindingIp = BindingIpList[0];
            }
            else
            {
                return false;
            }
            return true;
        }

        private void DeviceSearch_Loaded(object sender, RoutedEventArgs e)
        {
            //利於還原現在comm物件狀態
            backup_search_type = comm.SearchType;
            backup_binding_ip = comm.BindingAddress;
            backup_search_ip = comm.TargetAddress;


            // The bound properties start from comm's settings. UpdateNicList then replaces
            // SelectedBindingIp with the first listed address if comm's binding address is not on
            // any current adapter.
            SearchType = comm.SearchType;
            SelectedBindingIp = comm.BindingAddress;
            SearchIp = comm.TargetAddress;


            // With no usable adapter, the dialog closes at once with DialogResult false, before
            // the user can search.
            if (UpdateNicList() == false)
            {
                MessageBox.Show("Not found network interface card",
                    "BRAVANIX",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                this.DialogResult = false;
                this.Close();
            }
        }

        /// <summary>
        /// Clears earlier results and pushes the chosen mode and addresses into comm. It then
        /// awaits comm.Search, which fills SearchList. Searching stays true for the whole wait.
        /// </summary>
        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            Searching = true;
            SearchList.Clear();

            if (SearchType == SearchType.Broadcast)
            {
                comm.SearchType = SearchType.Broadcast;
                comm.BindingAddress = SelectedBindingIp;
                comm.TargetAddress = IPAddress.Broadcast.ToString();
            }
            else if (SearchType == SearchType.Unicast)
            {
                comm.SearchType = SearchType.Unicast;
                comm.BindingAddress = SelectedBindingIp;
                comm.TargetAddress = SearchIp;
            }
            else
            {
                throw new Exception("Error search type");
            }

            await comm.Search(SearchList, 3000);
            Searching = false;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Complete(false);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Complete(true);
        }

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Complete(true);
        }

        /// <summary>
        /// OK or a double-click with a device selected closes with true and keeps comm's new
        /// settings. Cancel restores the backed-up settings and closes with false. OK with nothing
        /// selected matches neither branch, so the dialog stays open.
        /// </summary>
        private void Complete(bool ok)
        {
            if (ok && SelectedDevice != null)
            {
                DialogResult = true;
                this.Close();
            }
            else if (!ok || SelectedDevice != null)
            {
                comm.SearchType = backup_search_type;
                comm.BindingAddress = backup_binding_ip;
                comm.TargetAddress = backup_search_ip;

                DialogResult = false;
                this.Close();
            }
        }
    }
}
