/*
 * Swipe sale outcome codes 1 to 4, with 99 for error.
 */
namespace Service.CreditHandler.Commands.Swipe
{
    public enum SwipeSaleTransactionResult
    {
        SUCCESS = 1,
        DECLINED = 2,
        CANCELLED = 3,
        TIMEOUT = 4,
        ERROR = 99
    }
}
