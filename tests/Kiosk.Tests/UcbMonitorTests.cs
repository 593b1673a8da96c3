/*
 * Drives UcbMonitorService on a VEUcb board attached through DEVICES_ATTACHED: the poller turns
 * board changes in revision, door, credit and display into properties and events, while Sell, Key
 * and Escrow reach the board. A second test shows that credit set by hand holds only with MockUcb
 * in cash mode, and that a VEUcb monitor ignores it.
 */
using System.Collections.Concurrent;
using System.Linq;
using Service.Configuration.Enums;
using Service.Device;
using Service.UCBMonitor;
using Xunit;

namespace Kiosk.Tests
{
    public class UcbMonitorTests
    {
        [Fact]
        public void PollerReportsTheBoardsDoorCreditAndDisplay()
        {
            using var kiosk = new TestKiosk((SettingNames.DEVICES_ATTACHED, "VEUcb"));
            var board = kiosk.Devices.GetDevice<VEUcb>();
            var monitor = new UcbMonitorService(kiosk.Devices, kiosk.Configuration);
            var events = new ConcurrentQueue<string>();
            monitor.DoorOpened += (s, e) => events.Enqueue("opened");
            monitor.DoorClosed += (s, e) => events.Enqueue("closed");
            monitor.CreditChanged += (s, credit) => events.Enqueue($"credit {credit}");
            monitor.DisplayChanged += (s, text) => events.Enqueue($"display {text}");
            // Set before Start so that polling runs fast from its first pass.
            monitor.SetPollingInterval(10);
            board.FirmwareRelease = "4.2";
            board.MachineId = "M7";
            monitor.Start();
            try
            {
                // Revision combines the firmware release with the machine id in parentheses.
                Assert.True(TestKiosk.Eventually(() => monitor.Revision == "4.2 (M7)"));
                board.OpenDoor();
                Assert.True(TestKiosk.Eventually(() => events.Contains("opened") && monitor.DoorOpen));
                board.CloseDoor();
                board.InsertCredit(2.00M);
                board.SetDisplay("A1 $1.50");
                Assert.True(TestKiosk.Eventually(() => events.Contains("closed") && events.Contains("credit 2.00") && events.Contains("display A1 $1.50")));

                var sold = monitor.Sell(11, 1.50M);
                // 2.00 of credit less a 1.50 sale leaves 0.50.
                Assert.Equal(0.50M, sold.Credit);
                Assert.Equal(0.50M, monitor.Credit);
                Assert.Equal("VEND 11", sold.Response);

                monitor.Key("A");
                Assert.Contains("A", board.KeysPressed);
                monitor.Escrow();
                // Escrow drops the credit to 0 and raises a credit event for it.
                Assert.True(TestKiosk.Eventually(() => monitor.Credit == 0 && events.Contains("credit 0")));
            }
            finally
            {
                monitor.Stop();
            }
        }

        [Fact]
        public void CreditIsSetByHandOnlyWithTheMockBoard()
        {
            // Cash checkout turned on, with the mock board attached, is what makes CashMode true.
            using var kiosk = new TestKiosk((SettingNames.DEVICES_ATTACHED, "MockUcb"), (SettingNames.CREDITHANDLER_ALLOWCASHCHECKOUT, "true"));
            var monitor = new UcbMonitorService(kiosk.Devices, kiosk.Configuration);
            monitor.Start();
            Assert.True(monitor.CashMode);
            monitor.AddCredit(5);
            // 5 − 1.25 = 3.75.
            monitor.AdjustCredit(monitor.Credit - 1.25M);
            Assert.Equal(3.75M, monitor.Credit);
            Assert.Equal("NOT CONNECTED", monitor.Revision);

            using var real = new TestKiosk((SettingNames.DEVICES_ATTACHED, "VEUcb"));
            var realMonitor = new UcbMonitorService(real.Devices, real.Configuration);
            realMonitor.Start();
            realMonitor.Stop();
            realMonitor.AddCredit(5);
            realMonitor.AdjustCredit(3);
            // On the VEUcb monitor, credit set by hand is ignored and stays 0.
            Assert.Equal(0M, realMonitor.Credit);
        }
    }
}
