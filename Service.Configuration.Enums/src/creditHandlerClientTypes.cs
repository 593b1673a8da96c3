namespace Service.Configuration.Enums
{
    /// <summary>
    /// Values are taken in order from Castles = 1, so reordering or inserting members changes what
    /// stored settings select.
    /// </summary>
    public enum creditHandlerClientTypes
    {
        // starts at 1: an unset or unknown setting reads as 0, which selects the mock client
        Castles = 1,
        USAT,
        Heartland,
        CastlesPay,
        OneCard,
        Demo,
        Nayax,
        VeCashCard,
        MoreHeartland
    }
}
