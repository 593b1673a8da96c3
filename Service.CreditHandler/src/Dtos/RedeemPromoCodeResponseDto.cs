/*
 * A redemption answer: the code redeemed, the credit it gave, the new balance and a transaction
 * id.
 */
namespace Service.CreditHandler
{
    public class RedeemPromoCodeResponseDto
    {
        public string redeemed_code { get; set; }
        public decimal redeemed_credit { get; set; }
        public decimal new_balance { get; set; }
        public string transaction_id { get; set; }
    }
}
