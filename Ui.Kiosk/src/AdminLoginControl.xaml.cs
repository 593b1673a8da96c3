/*
 * Binds the admin login view to a view model resolved from the app's service container.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Ui.Kiosk
{
    public partial class AdminLoginControl : UserControl
    {
        public AdminLoginControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<AdminLogInViewModel>();
        }
    }
}
