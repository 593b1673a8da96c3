/*
 * A reversal answer: transaction id, net amount and the new available balance.
 */
namespace Service.CreditHandler
{
    public class ReversalResponseDto
    {
        public string transaction_id { get; set; }
        public decimal net_transaction_amount { get; set; }
        public decimal new_available_balance { get; set; }
    }
}
