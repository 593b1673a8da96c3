namespace Service.Device
{
    /// <summary>
    /// A card reader; its members come in with the clients that call them
    /// </summary>
    public interface IMagneticStripeReader
    {
        string GetManufacturer();
        string GetSerialNumber();
        /// <summary>
        /// A second serial, kept apart from GetSerialNumber above.
        /// </summary>
        string GetMfgSerialNumber();
    }
}
