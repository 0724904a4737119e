using System.Windows.Controls;

namespace WellaRio.View
{
    /// <summary>
    /// SystemOptionView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SystemOptionView : Page
    {
        /// <summary>
        /// Only loads the XAML layout; there is no logic in this code-behind.
        /// </summary>
        public SystemOptionView()
        {
            InitializeComponent();
        }
    }
}
