/*
 * Charges the cart to a logged-in stored value account.
 */
using Service.CreditHandler;

namespace Service.Session
{
    public interface ICheckoutActivity
    {
        TransactionData Checkout(TransactionData storedValueLogin);
    }
}
