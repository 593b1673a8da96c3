/*
 * Binds the insufficient-funds checkout failure view to a view model taken from the app's service
 * container each time the control is constructed.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Ui.Kiosk
{
    public partial class CheckoutFailureInsufficientFundsControl : UserControl
    {
        /// <summary>
        /// Checkout Failure Control Constructor
        /// </summary>
        public CheckoutFailureInsufficientFundsControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<CheckoutFailureInsufficientFundsViewModel>();
        }
    }
}
