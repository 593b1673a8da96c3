using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class CheckoutProcessingStoredValueControl : UserControl
    {
        public CheckoutProcessingStoredValueControl()
        {
            InitializeComponent();
            var viewModel = App.Current.Services.GetService<CheckoutProcessingStoredValueViewModel>();
            // shown after a log in to check out with: the cart is checked out with the account
            Loaded += (s, e) =>
            {
                // The flag is cleared first, so a later Loaded, such as when the control is shown
                // again, does not check out a second time.
                if (viewModel.isCheckOutWithStoredValueLogin)
                {
                    viewModel.isCheckOutWithStoredValueLogin = false;
                    viewModel.CheckoutwithLogin();
                }
            };
        }
    }
}
