/*
 * Code-behind for the route table page; it only loads its markup.
 */
using System.Windows.Controls;

namespace WellaRio.View
{
    public partial class RouteTableView : Page
    {
        public RouteTableView()
        {
            InitializeComponent();
        }
    }
}
