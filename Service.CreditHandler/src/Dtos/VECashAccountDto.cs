namespace Service.CreditHandler
{
    /// <summary>
    /// One card account of a VE Cash account holder
    /// </summary>
    public class VECashAccountDto
    {
        public string Id { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// Balance of this single card, kept apart from the holder's CurrentBalance.
        /// </summary>
        public double CurrentBalance { get; set; }
        public string AccountHolderId { get; set; }
    }
}
