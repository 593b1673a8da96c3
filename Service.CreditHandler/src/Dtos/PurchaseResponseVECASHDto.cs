/*
 * A purchase answer keyed by a Guid; currentBalance is a double while totalAmount is a decimal, so
 * moving values between them needs an explicit conversion.
 */
namespace Service.CreditHandler
{
    public class PurchaseResponseVECASHDto
    {
        public System.Guid id { get; set; }
        public string accountToken { get; set; }
        public double currentBalance { get; set; }
        public decimal totalAmount { get; set; }
        public VECashAccountDetailsDto accountHolder { get; set; }
    }
}
