using System;
using System.Linq;
using System.Threading;
using DataModel;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.CreditHandler.Commands.GlobalConnectCastles;
using Service.Device;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The CastlesPay client as CreditHandlerClient.Factory makes it, on CreditHandlerService, with the UPT1000 stand-in as the terminal
    /// </summary>
    [Collection("CreditHandlerService")]
    public sealed class CastlesPayTests : IDisposable
    {
        /// <summary>
        /// A new kiosk per test instance also gives a new UPT1000, whose transaction counter starts
        /// at zero; the approved case in Purchase_EndsAsTheTerminalAnswers relies on this to expect
        /// transaction ID 000001.
        /// </summary>
        private readonly TestKiosk kiosk = new TestKiosk((SettingNames.DEVICES_ATTACHED, "UPT1000"), (SettingNames.CREDITHANDLER_CLIENT, "CastlesPay"));
        private readonly CreditHandlerService service;
        private readonly UPT1000 terminal;
        private readonly CastlesPay castlesPay;

        public CastlesPayTests()
        {
            service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            terminal = (UPT1000)kiosk.Devices.GetDevice<ICastlesTerminal>();
            castlesPay = (CastlesPay)CreditHandlerClient.Factory(kiosk.Devices, service, kiosk.Configuration);
            service.SetCreditHandlerClient(castlesPay);
            service.Start();
        }

        public void Dispose()
        {
            service.Stop();
            // Gives the stopped service's loops time to see the cancellation before the kiosk is
            // disposed and the next test in the collection starts another service.
            Thread.Sleep(300);
            kiosk.Dispose();
        }

        /// <summary>
        /// Fails the test with "timed out" when the condition is still false once
        /// TestKiosk.Eventually gives up on its limit of 10.
        /// </summary>
        private static void Until(Func<bool> condition) => Assert.True(TestKiosk.Eventually(condition, 10), "timed out");

        [Fact]
        public void Heartbeat_GivesOfflineFlagIpAddressAndPendingCount_AndRebootReachesTerminal()
        {
            terminal.Heartbeat = (true, 3, "terminal.local");
            terminal.RunnerCommands["Heartbeat"].LastRun = DateTime.MinValue;
            // Offline and IpAddress on the terminal hold what the client read from the heartbeat,
            // so this shows that the heartbeat travelled through the client into both the service
            // and the terminal object.
            Until(() => service.GetPendingTransactionsCount() == 3 && terminal.Offline && terminal.IpAddress == "terminal.local");

            terminal.Heartbeat = (false, 0, "terminal.local");
            terminal.RunnerCommands["Heartbeat"].LastRun = DateTime.MinValue;
            // The second heartbeat only clears the offline flag and the pending count, so the IP
            // address is left as it was.
            Until(() => service.GetPendingTransactionsCount() == 0 && !terminal.Offline);

            castlesPay.RebootTerminal();
            Until(() => terminal.Reboots == 1);
            // the middleware's ResetTerminal command
            new Service.Middleware.MiddlewareService(kiosk.Devices, null, service, kiosk.Configuration, kiosk.Repository, 1).RebootTerminal();
            // The count goes from 1 to 2 only if the middleware's reboot reaches the same terminal
            // object as the client's reboot.
            Until(() => terminal.Reboots == 2);
        }

        [Fact]
        public void ACardSwipe_IsTypedThroughHeartland()
        {
            var card = new CardData { Track2Masked = ";627722******0001=2512?" };
            // GetCardDataType sets CardType on the card object it is given, so the assertion reads
            // the result from the same instance.
            service.GetCardDataType(card);
            Assert.Equal(CardType.LoyaltyCard, card.CardType);
        }

        [Fact]
        public void ASettingSetToZero_ReachesTheTerminal()
        {
            var set = new SetSettingsCommand(GctSetting.OFFLINECC, 0);
            terminal.SubmitCommand(set);
            set.GetResponse();
            var get = new GetSettingsCommand(GctSetting.OFFLINECC);
            terminal.SubmitCommand(get);
            get.GetResponse();
            Assert.Equal(GCCastlesTransactionResult.SUCCESS, get.Result);
            Assert.False(get.OfflineCC);
        }

        [Theory]
        [InlineData(UPT1000.SaleOutcome.Approved, "SUCCESS", "SUCCESS {0} TRANSACTION ID:000001")]
        [InlineData(UPT1000.SaleOutcome.Declined, "FAILURE", "FAILURE DECLINED {0}")]
        [InlineData(UPT1000.SaleOutcome.Cancelled, "FAILURE", "FAILURE CANCELLED {0}")]
        public void Purchase_EndsAsTheTerminalAnswers(UPT1000.SaleOutcome outcome, string status, string result)
        {
            terminal.Outcome = outcome;
            // The single line item, 2 × 6.17, adds up to the grand total of 12.34.
            var purchase = new TransactionData
            {
                TransactionType = TransactionType.PURCHASE,
                Sale = new Sale { GrandTotal = 12.34M, SaleItems = { new SaleItem { ProductCode = "P1", Quantity = 2, Price = 6.17M } } }
            };
            service.SubmitTransaction(purchase);

            Until(() => kiosk.Repository.GetReloadTransaction(purchase.Id).Status == status);
            // The expected text formats 12.34 with the current culture's currency format, so it
            // matches whatever culture the test machine runs under.
            Assert.Equal(string.Format(result, 12.34M.ToString("c")), kiosk.Repository.GetReloadTransaction(purchase.Id).TransactionResult);
            using (var db = new KioskContext(System.IO.Path.Combine(kiosk.Folder, "kiosk.db")))
            {
                // Only the approved purchase is expected to write a row to Sales; a declined or
                // cancelled one writes none.
                Assert.Equal(status == "SUCCESS" ? 1 : 0, db.Sales.Count());
            }
        }
    }
}
