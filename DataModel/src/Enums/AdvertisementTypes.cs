namespace DataModel
{
    /// <summary>
    /// Where an advertisement is placed: the back office's placement ids
    /// </summary>
    public enum AdvertisementTypes
    {
    }
}
