/*
 * Code-behind for the not-supported page; it only loads its markup.
 */
using System.Windows.Controls;

namespace WellaRio.View
{
    public partial class NotSupportedView : Page
    {
        public NotSupportedView()
        {
            InitializeComponent();
        }
    }
}
