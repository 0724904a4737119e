/*
 * Modal dialog that edits one RouteTable and accepts it only if its ID range overlaps no other
 * route in RouteTableList. The caller must set both properties before showing it. The window binds
 * to itself, and DialogResult tells the caller whether to keep the edits.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using WellaRio.Device;

namespace WellaRio.View
{
    public partial class RouteDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public RouteTable Route { get; set; }
        public ObservableCollection<RouteTable> RouteTableList { get; set; }

        public RouteDialog()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Routes flagged Editing are skipped so an edited route is not compared with itself.
            // Bounds are inclusive: against an existing 10–20, a new 20–30 clashes by the first
            // test, and 5–25 clashes by the third, which catches a range that fully contains the
            // other.
            foreach (RouteTable route in RouteTableList)
            {
                if (!route.Editing)
                {
                    if ((route.StartID <= Route.StartID && Route.StartID <= route.EndID) ||
                        (route.StartID <= Route.EndID && Route.EndID <= route.EndID) ||
                        (Route.StartID <= route.StartID && route.EndID <= Route.EndID))
                    {
                        MessageBox.Show("ID range overlaps with other route", "BRAVANIX", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }
            
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
