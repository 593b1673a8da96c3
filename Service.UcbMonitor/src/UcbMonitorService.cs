/*
 * Tracks a UCB device's door state, credit and display text by polling it on a background task,
 * and passes sell, key and escrow commands straight to it. Start resolves the device and, only for
 * a VEUcb, launches RunMonitor. RunMonitor asks once for the revision, then loops over status and
 * display requests until Stop cancels the shared token or a request throws. Changes found by
 * polling or returned from Sell update the properties and raise the matching events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;

namespace Service.UCBMonitor
{
    public class UcbMonitorService : Service.UcbMonitor.IUcbMonitorService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string SERVICE_NAME = "UCB Monitoring Service";

        private IUcb ucb;

        private CancellationTokenSource cts;
        private Task statusMonitor;
        private int pollingInterval;
        private readonly IDeviceService deviceService;
        private readonly IConfigurationService configurationService;

        public UcbMonitorService(IDeviceService deviceService, IConfigurationService configurationService)
        {
            this.deviceService = deviceService;
            this.configurationService = configurationService;

            // Milliseconds between polls. The loop reads it on each pass, so SetPollingInterval
            // takes effect at the next wait.
            pollingInterval = 1000;
            // Kept until RunMonitor gets a non-null revision reply.
            Revision = "NOT CONNECTED";
        }

        public event EventHandler DoorClosed;

        public event EventHandler DoorOpened;

        public event EventHandler<decimal> CreditChanged;

        public event EventHandler<string> DisplayChanged;

        public bool DoorOpen { get; set; }

        public decimal Credit { get; set; }

        public string Revision { get; set; }

        public string Display { get; set; }

        public int CurrentSell { get; set; }

        public bool CashMode { get; set; }

        public void SetPollingInterval(int pollingInterval)
        {
            this.pollingInterval = pollingInterval;
        }

        public void RunMonitor()
        {            
            // This request sits outside the try block, so an exception here ends the task before
            // any polling.
            RevisionResult revRes = (RevisionResult)ucb.SubmitCommand(new Revision());

            if (revRes != null)
            {
                Revision = $"{revRes.FirmwareRelease} ({revRes.MachineId})";                
            }

            logger.Info($"UCB Connected {Revision} - Starting Poll status");

            StatusResult statRes = null;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    statRes = (StatusResult)ucb.SubmitCommand(new Status());

                    if (statRes != null)
                    {

                        // The event is chosen from the old value, so true before means the door
                        // just closed. DoorOpen is set only after the event, so a handler reading
                        // it still sees the previous state.
                        if (DoorOpen != statRes.DoorOpen)
                        {
                            if (DoorOpen)
                                DoorClosed?.Invoke(this, EventArgs.Empty);
                            else
                                DoorOpened?.Invoke(this, EventArgs.Empty);

                            DoorOpen = statRes.DoorOpen;
                        }

                        if (Credit != statRes.Credit)
                        {
                            // Unlike the door, credit is updated first, so handlers and the event
                            // argument both carry the new value.
                            Credit = statRes.Credit;

                            CreditChanged?.Invoke(this, Credit);
                        }                        
                    }

                    // An empty key command is sent on each pass, and its reply text is taken as
                    // the current display. The event fires only when that text changes.
                    UcbResponse dispRes = ucb.SubmitCommand(new Key(String.Empty));
                    if (dispRes != null)
                    {
                        if (Display != dispRes.Response)
                        {
                            Display = dispRes.Response;
                            DisplayChanged?.Invoke(this, Display);
                        }
                    }
                    // Returns early when the token is cancelled, so Stop does not wait out a full
                    // interval.
                    cts.Token.WaitHandle.WaitOne(pollingInterval);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{SERVICE_NAME} - Error when attempting to poll UCB - exiting poller");
                    // Any failure ends polling for good, and nothing in this class restarts the
                    // task.
                    break;
                }
            }
        }

        public void Start()
        {
            CashMode = configurationService.GetValue(SettingNames.CREDITHANDLER_ALLOWCASHCHECKOUT, false);
            ucb = deviceService.GetDevice<IUcb>();
            // Reset without raising CreditChanged.
            Credit = 0.00M;

            // Only a VEUcb gets a monitor. Otherwise no token source is created here, which Stop's
            // null-conditional call allows for.
            if (ucb is VEUcb)
            {
                cts = new CancellationTokenSource();
                statusMonitor = new Task(RunMonitor,
                                        cts.Token,
                                        TaskCreationOptions.LongRunning);
                statusMonitor.Start();
            }

            logger.Info("Starting UCB Service");
        }

        public void Stop()
        {
            cts?.Cancel();
        }

        public SellResult Sell(int slotNum, decimal price)
        {
            // The price is scaled by 100 and sent as text. Decimal keeps the scale, so 1.25
            // becomes "125.00".
            Sell sell = new Sell(slotNum.ToString(), (price*100).ToString());

            SellResult result = (SellResult)ucb.SubmitCommand(sell);

            if (result != null)
            {
                if (Credit != result.Credit)
                {
                    Credit = result.Credit;
                    CreditChanged?.Invoke(this, Credit);
                }
            }

            return result;
        }

        public void AddCredit(int value)
        {
            // Only a MockUcb accepts local credit changes, and neither this method nor
            // AdjustCredit raises CreditChanged.
            if (ucb is MockUcb)
            {
                Credit += value;
            }
        }

        public void AdjustCredit(decimal value)
        {
            if (ucb is MockUcb)
            {
                Credit = value;
            }
        }

        public void Key(string key)
        {
            ucb.SubmitCommand(new Key(key));
        }

        public void Escrow()
        {
            ucb.SubmitCommand(new Escrow());
        }        
    }
}
