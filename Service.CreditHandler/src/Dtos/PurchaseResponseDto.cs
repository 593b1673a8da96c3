/*
 * A purchase answer: transaction and account ids with the new available and points balances.
 */
namespace Service.CreditHandler
{
    public class PurchaseResponseDto
    {
        public string transaction_id { get; set; }
        public string account_id { get; set; }
        public decimal new_available_balance { get; set; }
        public decimal new_points_balance { get; set; }
    }
}
