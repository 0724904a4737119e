/*
 * Code-behind for the gate option page; it only loads its markup.
 */
using System.Windows.Controls;

namespace WellaRio.View
{
    public partial class GateOptionView : Page
    {
        public GateOptionView()
        {
            InitializeComponent();
        }
    }
}
