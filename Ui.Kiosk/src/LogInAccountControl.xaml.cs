/*
 * Opens the account log-in as the main window's dialog. Open primes the view model the provider
 * returns, and that reaches the shown control only if the provider gives both calls one instance.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class LogInAccountControl : UserControl
    {
        public LogInAccountControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<LogInAccountViewModel>();
        }

        /// <summary>
        /// Opens the log in, to check the cart out with the account or not
        /// </summary>
        public static void Open(bool isCheckout)
        {
            var viewModel = App.Current.Services.GetService<LogInAccountViewModel>();
            viewModel.isCheckout = isCheckout;
            // Hidden on each open so that a PIN error from an earlier try does not show.
            viewModel.PinErrorTextVisibility = Visibility.Collapsed;
            WeakReferenceMessenger.Default.Send(new DialogWindowMessage { UserControlType = typeof(LogInAccountControl), Notification = "LogIn" });
        }
    }
}
