namespace Service.Device
{
    /// <summary>
    /// The Castles payment terminal; its other members come in with the Castles clients
    /// </summary>
    public interface ICastlesTerminal
    {
        int PendingTransactions { get; }
    }
}
