/*
 * Decline reason codes 1 to 3, plus 9 for a generic error.
 */
namespace Service.CreditHandler.Commands.GlobalConnectCastles
{
    public enum GCCastlesDeclineReason
    {
        INSUFFICIENT_FUNDS = 1,
        ACCOUNT_ERROR = 2,
        CREDIT_DECLINED = 3,
        ERROR = 9
    }
}
