/*
 * Receipt e-mail confirmation screen: it binds to the view model the provider returns and runs
 * that view model's loaded and unloaded commands as the control enters and leaves the visual tree.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class ReceiptEmailSentSuccessfullyControl : UserControl
    {
        public ReceiptEmailSentSuccessfullyControl()
        {
            InitializeComponent();
            var viewModel = App.Current.Services.GetService<ReceiptEmailSentSuccessfullyViewModel>();
            DataContext = viewModel;
            Loaded += (s, e) => viewModel.ViewLoadedCommand.Execute(null);
            Unloaded += (s, e) => viewModel.ViewUnloadedCommand.Execute(null);
        }
    }
}
