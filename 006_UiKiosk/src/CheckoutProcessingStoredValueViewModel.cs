using CommunityToolkit.Mvvm.ComponentModel;
using Service.CreditHandler;
using Service.Session;

namespace Ui.Kiosk
{
    public class CheckoutProcessingStoredValueViewModel : ObservableObject
    {
        private readonly ISessionService sessionService;
        public bool isCheckOutWithStoredValueLogin;
        public TransactionData transaction;

        public CheckoutProcessingStoredValueViewModel(ISessionService sessionService)
        {
            this.sessionService = sessionService;
        }

        /// <summary>
        /// Checks the cart out through the credit handler with the stored value account logged in (handed over, else the activity's)
        /// </summary>
        public void CheckoutwithLogin()
        {
            var storedValueLogin = transaction ?? sessionService.GetActivity<IStoredValueActivity>(true).Transaction;
            transaction = null;
            sessionService.GetActivity<ICheckoutActivity>(true).Checkout(storedValueLogin);
        }
    }
}
