namespace Service.Device
{
    /// <summary>
    /// Each client names the same kind of card its own way; names for one kind share one value
    /// </summary>
    public enum CardType
    {
        None = 0,   // not yet typed by the client; XML needs a name for every value

        CC = 1,
        CREDIT = CC,
        CreditCard = CC,
        Contactless = CC,
        HERTLANDRETAIL = CC,

        StoredValue = 2,
        STORED_VALUE = StoredValue,
        StoredValueCard = StoredValue,
        LoyaltyCard = StoredValue,
        COSIGNATURE = StoredValue
    }
}
