/*
 * Transaction status codes 1 to 6, from SUBMITTED to SUCCESS and FAILURE.
 */
namespace Service.CreditHandler
{
    public enum CreditHandlerTransactionStatus
    {
        SUBMITTED = 1,
        PROCESSING = 2,
        OPENAUTH = 3,
        CLOSEBATCH = 4,
        SUCCESS = 5,
        FAILURE = 6
    }
}
