namespace Service.CreditHandler
{
    public class VECashAccountDetailsDto
    {
        public System.Guid Id { get; set; }
        public double CurrentBalance { get; set; }
    }
}
