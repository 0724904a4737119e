/*
 * Code-behind for the status page; it only loads its markup.
 */
using System.Windows.Controls;

namespace WellaRio.View
{
    public partial class StatusView : Page
    {
        public StatusView()
        {
            InitializeComponent();
        }
    }
}
