namespace DataModel
{
    /// <summary>
    /// The back office's promotion type ids; only loyalty is named by the kiosk
    /// </summary>
    public enum PromotionTypes
    {
        LOYALTY = 1
    }
}
