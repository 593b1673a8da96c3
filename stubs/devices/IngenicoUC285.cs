// Stand-in for the Ingenico UC285 card reader, which is hardware not present here.
// It counts the reboots it is sent, so a run can see them.
namespace Service.Device
{
    public class IngenicoUC285 : IMagneticStripeReader
    {
        public int Reboots { get; private set; }

        public void RebootTerminal()
        {
            Reboots++;
        }
    }
}
