/*
 * A reload request keyed by a Guid id; totalAmount is a double, unlike the decimal amount in
 * ReloadDto, and transactionDate is carried as a string.
 */
namespace Service.CreditHandler
{
    public class ReloadCashCardDto
    {
        public System.Guid id { get; set; }
        public string accountToken { get; set; }
        public string equipmentId { get; set; }
        public string saleType { get; set; }
        public string fundingUnit { get; set; }
        public double totalAmount { get; set; }
        public string transactionDate { get; set; }
        public string load_type { get; set; }
        public string card_number { get; set; }
    }
}
