// Stand-in for the Castles UPT1000 payment terminal, which is hardware not present here.
// For now only the state the middleware's heartbeat reads; a run sets it.
namespace Service.Device
{
    public class UPT1000 : ICastlesTerminal
    {
        public int PendingTransactions { get; set; }
        public bool Offline { get; set; }
        public string SerialNumber { get; set; }
        public string IpAddress { get; set; }
    }
}
