using DataModel;
using Service.CreditHandler;
using Service.ShoppingCart;
using System;
using System.Linq;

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
            var items = shoppingCartService.GetShoppingCart().ToSaleItems();
            var transaction = new TransactionData
            {
                TransactionType = TransactionType.StoredValuePurchase,
                TransactionMethod = TransactionMethod.StoredValue,
                Barcode = storedValueLogin.Barcode,
                StoredValueInfo = storedValueLogin.StoredValueInfo,
                Sale = new Sale
                {
                    TransactionDate = DateTime.Now,
                    PaymentTypeId = PaymentTypes.StoredValue,
                    SaleItems = items,
                    GrandTotal = items.Sum(x => (x.Price - x.Discount + x.Fee + x.Deposit + x.Tax1 + x.Tax2 + x.Tax3 + x.Tax4) * x.Quantity)
                }
            };
            creditHandlerService.SubmitTransaction(transaction);
            return transaction;
        }
    }
}
