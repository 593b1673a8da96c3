/*
 * Nests a ResultDTO inside the response, beside the transaction and account ids.
 */
namespace Service.CreditHandler
{
    /// <summary>
    /// OneCard's answer to a vendmoney or inquiry
    /// </summary>
    public class ResponseDTO
    {
        public string OneCardTransID { get; set; }
        public string StandardAccountID { get; set; }
        public ResultDTO Result { get; set; }
    }

    /// <summary>
    /// Whether the transaction passed, and the balance with and without credit.
    /// </summary>
    public class ResultDTO
    {
        public bool TransactionPass { get; set; }
        public decimal BalancePlusCredit { get; set; }
        public decimal BalanceNoCredit { get; set; }
    }
}
