/*
 * Receipt e-mail validation failure screen: it binds to the view model the provider returns and
 * runs that view model's loaded and unloaded commands as the control enters and leaves the visual
 * tree.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class ReceiptEmailValidationFailedControl : UserControl
    {
        public ReceiptEmailValidationFailedControl()
        {
            InitializeComponent();
            var viewModel = App.Current.Services.GetService<ReceiptEmailValidationFailedViewModel>();
            DataContext = viewModel;
            Loaded += (s, e) => viewModel.ViewLoadedCommand.Execute(null);
            Unloaded += (s, e) => viewModel.ViewUnloadedCommand.Execute(null);
        }
    }
}
