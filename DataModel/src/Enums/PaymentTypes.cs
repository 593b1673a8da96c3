namespace DataModel
{
    /// <summary>
    /// How a sale or reload was paid; names for one payment share one value
    /// </summary>
    public enum PaymentTypes
    {
        None = 0,   // not yet set; XML needs a name for every value

        CASH = 1,
        MerchCash = CASH,

        CREDIT = 2,
        CreditCard = CREDIT,
        CreditSale = CREDIT,
        CheckCardComboPaymentDevice = CREDIT,
        StoredValue = CREDIT
    }
}
