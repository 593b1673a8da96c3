/*
 * Turns the current cart into a stored value purchase for the account a login produced, and hands
 * it to the credit handler.
 */
using DataModel;
using Service.CreditHandler;
using Service.ShoppingCart;

namespace Service.Session
{
    public class CheckoutActivity : ICheckoutActivity
    {
        private readonly IShoppingCartService shoppingCartService;
        private readonly ICreditHandlerService creditHandlerService;

        public CheckoutActivity(IShoppingCartService shoppingCartService, ICreditHandlerService creditHandlerService)
        {
            this.shoppingCartService = shoppingCartService;
            this.creditHandlerService = creditHandlerService;
        }

        /// <summary>
        /// Submits the cart as a stored value purchase on the logged-in account; the caller follows the returned transaction's Status
        /// </summary>
        public TransactionData Checkout(TransactionData storedValueLogin)
        {
            // Snapshot of the cart grouped per product code. GrandTotal sums price less discount
            // plus fee, deposit and taxes, per unit times quantity.
            var sale = shoppingCartService.GetShoppingCart().ToSale();
            sale.PaymentTypeId = PaymentTypes.StoredValue;
            // Barcode and StoredValueInfo come from the login transaction, so the purchase is
            // charged to that same account.
            var transaction = new TransactionData
            {
                TransactionType = TransactionType.StoredValuePurchase,
                TransactionMethod = TransactionMethod.StoredValue,
                Barcode = storedValueLogin.Barcode,
                StoredValueInfo = storedValueLogin.StoredValueInfo,
                Sale = sale
            };
            creditHandlerService.SubmitTransaction(transaction);
            return transaction;
        }
    }
}
