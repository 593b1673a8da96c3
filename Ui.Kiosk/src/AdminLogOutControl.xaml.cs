/*
 * Binds the admin log-out view to its view model, resolved from the app's service container when
 * the control is built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Extensions.DependencyInjection;

namespace Ui.Kiosk
{
    public partial class AdminLogOutControl : UserControl
    {
        public AdminLogOutControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<AdminLogOutViewModel>();
        }

        private void Loadded(object sender, RoutedEventArgs e)
        {

        }
    }
}
