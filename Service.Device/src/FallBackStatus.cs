namespace Service.Device
{
    /// <summary>
    /// Whether a card read fell back from the chip to the stripe, and when
    /// </summary>
    public enum FallBackStatus
    {
        None = 0,
        CurrentTransRevert
    }
}
