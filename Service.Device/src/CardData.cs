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
        public string KeyTransmissionBlock { get; set; }
        public string KeySerialNumber { get; set; }
        public string EmvTags { get; set; }
        public bool Contactless { get; set; }
        public FallBackStatus Fallback { get; set; }
    }
}
