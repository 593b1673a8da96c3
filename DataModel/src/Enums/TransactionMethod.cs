namespace DataModel
{
    /// <summary>
    /// Each client names the same method its own way; names for one method share one value
    /// </summary>
    public enum TransactionMethod
    {
        CASH = 1,
        Cash = CASH,
        MERCHCASH = CASH,

        MSR = 2,
        Card = MSR,
        CardSwipe = MSR,
        CARD_SWIPE = MSR,
        SWIPE = MSR,

        TOKEN = 3,
        Register = TOKEN,

        StoredValue = 4,
        MANUALENTRY = StoredValue,

        Software = 5
    }
}
