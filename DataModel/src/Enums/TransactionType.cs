/*
 * The repository reads Transaction.TransactionType with Enum.TryParse and compares values, so
 * every name in a group matches that group's value.
 */
namespace DataModel
{
    /// <summary>
    /// Each client names the same job its own way; names for one job share one value
    /// </summary>
    public enum TransactionType
    {
        /// <summary>
        /// Enum.ToString on a value with several names may give any of them, so compare values, not
        /// names.
        /// </summary>
        PURCHASE = 1,
        Sale = PURCHASE,
        CREDITSALE = PURCHASE,
        SALES = PURCHASE,
        EMVSale = PURCHASE,
        GET = PURCHASE,
        StoredValuePurchase = PURCHASE,

        /// <summary>
        /// GetOfflineReloads and GetOfflineCCReloads match RELOAD; GetOfflineSales matches
        /// PURCHASE.
        /// </summary>
        RELOAD = 2,
        StoredValueAdd = RELOAD,
        STOREDVALUERELOAD = RELOAD,
        StoredValueReload = RELOAD,
        StoredValueLoad = RELOAD,
        CASHADD = RELOAD,

        BALANCEINQUIRY = 3,
        INQUIRY = BALANCEINQUIRY,
        StoredValueBalanceInquiry = BALANCEINQUIRY,
        StoredValueAccountDetails = BALANCEINQUIRY,
        STOREDVALUEACCOUNTDETAILS = BALANCEINQUIRY,
        AccountInfo = BALANCEINQUIRY,
        USER_ACCOUNT = BALANCEINQUIRY,

        REGISTERTOKEN = 4,
        RegisterToken = REGISTERTOKEN,
        TOKEN_REGISTER = REGISTERTOKEN,
        Register = REGISTERTOKEN,

        UNREGISTERTOKEN = 5,
        UnregisterToken = UNREGISTERTOKEN,
        TOKEN_UNREGISTER = UNREGISTERTOKEN,
        UnRegister = UNREGISTERTOKEN,

        REFUND = 6,
        Reversal = REFUND,
        EMVRefund = REFUND,

        PROMOTIONCODE = 7,
        StoredValueRedeemPromoCode = PROMOTIONCODE,

        /// <summary>
        /// The parse is case-sensitive, so a stored name must match an entry exactly; a number
        /// written as text also parses to that value.
        /// </summary>
        REGISTERTOKENRELOAD = 8,
        ENROLLMENT = 9,
        BatchClose = 10
    }
}
