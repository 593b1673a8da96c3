namespace Service.Device
{
    /// <summary>
    /// One card read by a device; kept as XML with its transaction until the transaction is final
    /// </summary>
    public class CardData
    {
        public CardType CardType { get; set; }
        public string Track2 { get; set; }
        public string Track2Masked { get; set; }
    }
}
