/*
 * Account screen: it binds to the provider's UserAccountViewModel and runs that view model's
 * loaded command, which reads the account from the session. It has no unload hook.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class UserAccountControl : UserControl
    {
        public UserAccountControl()
        {
            InitializeComponent();
            var viewModel = App.Current.Services.GetService<UserAccountViewModel>();
            DataContext = viewModel;
            Loaded += (s, e) => viewModel.ViewLoadedCommand.Execute(null);
        }
    }
}
