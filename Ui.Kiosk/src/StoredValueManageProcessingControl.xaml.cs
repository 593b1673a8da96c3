/*
 * Start is called by the log-in, registration and add-card view models. It puts the transaction
 * and the checkout flag on the provider's view model and sends a timed dialog message; the control
 * binds to that view model and runs its loaded and unloaded commands.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Service.CreditHandler;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class StoredValueManageProcessingControl : UserControl
    {
        public StoredValueManageProcessingControl()
        {
            InitializeComponent();
            var viewModel = App.Current.Services.GetService<StoredValueManageProcessingViewModel>();
            DataContext = viewModel;
            Loaded += (s, e) => viewModel.ViewLoadedCommand.Execute(null);
            Unloaded += (s, e) => viewModel.ViewUnloadedCommand.Execute(null);
        }

        /// <summary>
        /// Shows the processing of the account's stored value transaction, timing out after 30 seconds
        /// </summary>
        public static void Start(AccountInfo accountInfo, bool isCheckout)
        {
            var viewModel = App.Current.Services.GetService<StoredValueManageProcessingViewModel>();
            // Log-in leaves Barcode unset, so the transaction's Barcode is null there;
            // registration copies the entered barcode.
            viewModel.transaction = new TransactionData { StoredValueInfo = accountInfo, Barcode = accountInfo.Barcode };
            viewModel.isCheckout = isCheckout;
            WeakReferenceMessenger.Default.Send(new DialogWindowMessage
            {
                UserControlType = typeof(StoredValueManageProcessingControl),
                Notification = "StoredValueManageProcessing",
                DialogTimeout = new DialogTimeoutMessage { Timeout = 30000 }
            });
        }
    }
}
