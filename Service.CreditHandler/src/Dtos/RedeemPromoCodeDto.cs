/*
 * A promo code redemption request: the code, a card and an oan.
 */
namespace Service.CreditHandler
{
    public class RedeemPromoCodeDto
    {
        public string promo_code { get; set; }
        public string card { get; set; }
        public string oan { get; set; }
    }
}
