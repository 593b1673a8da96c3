using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;


namespace Ui.Kiosk
{
    /// <summary>
    /// Admin Device Tests View
    /// </summary>
    public partial class AdminDeviceTestsControl : UserControl
    {
        public AdminDeviceTestsControl()
        {
            InitializeComponent();
            // Set after InitializeComponent, so it overrides any DataContext the XAML assigns.
            DataContext = App.Current.Services.GetService<AdminDeviceTestsViewModel>();
        }

        /// <summary>
        /// The scroll window to the top test list view
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Returns svMain to the top of the test list.
            svMain.ScrollToHome();
        }
    }
}
