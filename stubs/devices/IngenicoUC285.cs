// Stand-in for the Ingenico UC285 card reader, which is hardware not present here.
// It reports its make and the serial numbers a run sets, and counts the reboots it is sent.
namespace Service.Device
{
    public class IngenicoUC285 : IMagneticStripeReader
    {
        public string SerialNumber { get; set; } = "UC285-0001";
        public string MfgSerialNumber { get; set; } = "1234567890";
        public int Reboots { get; private set; }

        public string GetManufacturer() => "Ingenico";
        public string GetSerialNumber() => SerialNumber;
        public string GetMfgSerialNumber() => MfgSerialNumber;

        public void RebootTerminal() => Reboots++;
    }
}
