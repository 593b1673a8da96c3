/*
 * Runs a stored value checkout for a logged-in account and turns its outcome into a dialog. The
 * control's Loaded handler calls CheckoutwithLogin when isCheckOutWithStoredValueLogin is set.
 * That method takes a handed-over transaction or the stored value activity's last one and starts
 * the checkout activity. It then polls the purchase on a worker thread and picks the dialog back
 * on the UI thread. The view model is a singleton, so the flag and transaction are shared state
 * another screen sets before this one loads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Service.CreditHandler;
using Service.Session;
using System.Threading;
using System.Threading.Tasks;

namespace Ui.Kiosk
{
    public class CheckoutProcessingStoredValueViewModel : ObservableObject
    {
        private readonly ISessionService sessionService;
        /// <summary>
        /// Set by the screen that leads here; the control's Loaded handler clears it before calling
        /// CheckoutwithLogin, so one showing checks out once.
        /// </summary>
        public bool isCheckOutWithStoredValueLogin;
        /// <summary>
        /// A log-in handed over by another screen; it is read once and cleared, so a later checkout
        /// falls back to the activity's.
        /// </summary>
        public TransactionData transaction;

        public CheckoutProcessingStoredValueViewModel(ISessionService sessionService)
        {
            this.sessionService = sessionService;
        }

        /// <summary>
        /// Checks the cart out through the credit handler with the stored value account logged in (handed over, else the activity's),
        /// then shows the purchase's outcome once the credit handler has finished it
        /// </summary>
        public void CheckoutwithLogin()
        {
            // Falls back to the stored value activity's last call when nothing was handed over;
            // create is true, so an activity is made if the session has none.
            var storedValueLogin = transaction ?? sessionService.GetActivity<IStoredValueActivity>(true).Transaction;
            transaction = null;
            var purchase = sessionService.GetActivity<ICheckoutActivity>(true).Checkout(storedValueLogin);
            // Polls every 250 ms on a worker thread so the UI stays free, and waits for as long as
            // the status stays SUBMITTED or PROCESSING.
            Task.Run(() =>
            {
                while (purchase.Status == CreditHandlerTransactionStatus.SUBMITTED || purchase.Status == CreditHandlerTransactionStatus.PROCESSING)
                {
                    Thread.Sleep(250);
                }
                // Back on the UI thread, since the dialog and the view models it sets are bound to
                // screens.
                System.Windows.Application.Current.Dispatcher.Invoke(() => CheckoutResult(purchase));
            });
        }

        /// <summary>
        /// Approved: the session ends and the receipt goes to the account's e-mail (or says it has none); else why it failed
        /// </summary>
        private void CheckoutResult(TransactionData purchase)
        {
            // The default dialog for success and for insufficient funds, with a timeout of 10000.
            var dialog = new DialogWindowMessage { Notification = "CheckoutWithLoginingTheAccount", DialogTimeout = new DialogTimeoutMessage { Timeout = 10000 } };
            if (purchase.Status == CreditHandlerTransactionStatus.SUCCESS)
            {
                // Ends the session first: its activities are dropped and the cart is emptied.
                sessionService.ResetActivities();
                // With no e-mail on the account, the failure screen is shown instead of the
                // receipt.
                if (string.IsNullOrEmpty(purchase.StoredValueInfo?.Email))
                {
                    App.Current.Services.GetService<ReceiptEmailValidationFailedViewModel>().Email = purchase.StoredValueInfo?.Email;
                    dialog.UserControlType = typeof(ReceiptEmailValidationFailedControl);
                }
                else
                {
                    // The receipt view model is a singleton, so setting these fields is how this
                    // purchase reaches its screen.
                    var receiptViewModel = App.Current.Services.GetService<ReceiptEmailSentSuccessfullyViewModel>();
                    receiptViewModel.isAutoMessage = true;
                    receiptViewModel.transaction = purchase;
                    dialog.UserControlType = typeof(ReceiptEmailSentSuccessfullyControl);
                }
            }
            else if (purchase.InsufficientFunds)
            {
                dialog.UserControlType = typeof(CheckoutFailureInsufficientFundsControl);
            }
            else
            {
                // A fresh dialog, without the timeout the other outcomes carry.
                dialog = new DialogWindowMessage { UserControlType = typeof(UserAccountFailControl), Notification = "StoredValueManageFailControl" };
            }
            // Goes to whichever recipient registered for DialogWindowMessage on the default
            // messenger.
            WeakReferenceMessenger.Default.Send(dialog);
        }
    }
}
