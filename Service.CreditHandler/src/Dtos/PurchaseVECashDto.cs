/*
 * A purchase request keyed by a Guid id; transactionDate is a string, so its format is whatever
 * the caller writes into it.
 */
namespace Service.CreditHandler
{
    public class PurchaseVECashDto
    {
        public System.Guid id { get; set; }
        public string accountToken { get; set; }
        public string equipmentId { get; set; }
        public string saleType { get; set; }
        public decimal totalAmount { get; set; }
        public string transactionDate { get; set; }
    }
}
