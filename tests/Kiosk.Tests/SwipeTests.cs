/*
 * Runs the Swipe client inside CreditHandlerService against the UPT1000 terminal that TestKiosk
 * attaches through DEVICES_ATTACHED. The constructor builds the kiosk, routes the service's
 * ClientFailure messages into a bag, sets the terminal's serial number and registers the Swipe
 * client, all before any test calls Start. The tests then poll the terminal, the configuration,
 * the repository and the sales table until the service's background work shows its result. Dispose
 * stops the service before the kiosk deletes its folder. The xUnit collection is shared with
 * USATTests, so tests of the two classes never run at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DataModel;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The Swipe client as CreditHandlerClient.Factory makes it, on CreditHandlerService, with the UPT1000 stand-in as the terminal
    /// </summary>
    [Collection("CreditHandlerService")]
    public sealed class SwipeTests : IDisposable
    {
        /// <summary>
        /// DEVICES_ATTACHED set to UPT1000 makes Devices hand out a UPT1000 for ICastlesTerminal;
        /// field initializers run before the constructor body, so the kiosk already exists there.
        /// </summary>
        private readonly TestKiosk kiosk = new TestKiosk((SettingNames.DEVICES_ATTACHED, "UPT1000"));
        private readonly CreditHandlerService service;
        private readonly UPT1000 terminal;
        private readonly Swipe swipe;
        /// <summary>
        /// A concurrent bag, because the ClientFailure handler adds to it from the service's side
        /// while the test thread reads it.
        /// </summary>
        private readonly ConcurrentBag<string> failures = new ConcurrentBag<string>();

        public SwipeTests()
        {
            service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            // Subscribed before Start so that no message raised during start-up is missed.
            service.ClientFailure += (s, e) => failures.Add(e);
            // The cast reaches the terminal's test settings; the tests expect the Swipe client,
            // built from a second GetDevice call, to see whatever is set on this instance.
            terminal = (UPT1000)kiosk.Devices.GetDevice<ICastlesTerminal>();
            // The leading zeros make the read visible: the first test waits for Start to leave
            // "42" here.
            terminal.SerialNumber = "0042";
            swipe = new Swipe(kiosk.Devices.GetDevice<ICastlesTerminal>(), service, kiosk.Configuration);
            // The client must be registered before Start, since Start drives it.
            service.SetCreditHandlerClient(swipe);
        }

        public void Dispose()
        {
            service.Stop();
            // Gives work still finishing after Stop time to end before kiosk.Dispose deletes the
            // database and settings files.
            Thread.Sleep(300);
            kiosk.Dispose();
        }

        /// <summary>
        /// Waits up to 10 seconds, twice TestKiosk.Eventually's default, and fails with "timed out"
        /// if the condition never holds.
        /// </summary>
        private static void Until(Func<bool> condition) => Assert.True(TestKiosk.Eventually(condition, 10), "timed out");

        [Fact]
        public void Start_ReadsSerialNumber_StatusRunnerReportsAciChangesAndSavesLimits_AndRebootReachesTerminal()
        {
            service.Start();
            Until(() => terminal.SerialNumber == "42");

            terminal.MaxAmount = 40.5M;
            terminal.MaxVends = 12;
            // Setting LastRun to DateTime.MinValue makes the ACIStatus runner command due at once
            // instead of after its interval.
            terminal.RunnerCommands["ACIStatus"].LastRun = DateTime.MinValue;
            Until(() => failures.Contains("Castles UPT1000 - The terminal is now connected with the ACI"));
            // The terminal's limits are saved into the shopping cart settings: 40.5 becomes
            // SHOPPINGCART_MAXAMOUNT and 12 becomes SHOPPINGCART_MAXQUANTITY.
            Until(() => kiosk.Configuration.GetValue(SettingNames.SHOPPINGCART_MAXAMOUNT, 0M) == 40.5M
                && kiosk.Configuration.GetValue(SettingNames.SHOPPINGCART_MAXQUANTITY, 0) == 12);

            terminal.AciConnected = false;
            terminal.MaxAmount = 0;
            terminal.RunnerCommands["ACIStatus"].LastRun = DateTime.MinValue;
            Until(() => failures.Contains("Castles UPT1000 - The terminal is not connected with the ACI"));
            // The default of 1M shows that the 0 was actually written, not just left missing.
            Assert.Equal(0M, kiosk.Configuration.GetValue(SettingNames.SHOPPINGCART_MAXAMOUNT, 1M));
            // Two messages, one for each ACI state change, show that nothing else went through
            // ClientFailure.
            Assert.Equal(2, failures.Count);

            swipe.RebootTerminal();
            Until(() => terminal.Reboots == 1);
        }

        /// <summary>
        /// Each result has {0} filled with the total in currency format; the zero-total row has no
        /// {0}, so string.Format leaves it as it stands.
        /// </summary>
        [Theory]
        [InlineData(UPT1000.SaleOutcome.Approved, 12.34, "SUCCESS", "SUCCESS {0} CARD TYPE:VISA STAN:000001 CARD(LAST4):1111")]
        [InlineData(UPT1000.SaleOutcome.Declined, 12.34, "FAILURE", "FAILURE DECLINED {0} CARD TYPE:VISA STAN:000001 CARD(LAST4):1111")]
        [InlineData(UPT1000.SaleOutcome.Cancelled, 12.34, "FAILURE", "FAILURE CANCELLED {0} CARD TYPE: STAN: CARD(LAST4):")]
        [InlineData(UPT1000.SaleOutcome.NoAnswer, 12.34, "FAILURE", "FAILURE TIMEOUT {0} CARD TYPE: STAN: CARD(LAST4):")]
        [InlineData(UPT1000.SaleOutcome.Declined, 0, "SUCCESS", "SUCCESS - Zero amount transaction ")]
        public void Purchase_EndsAsTheTerminalAnswers_AndAZeroTotalSucceedsWithoutIt(UPT1000.SaleOutcome outcome, double total, string status, string result)
        {
            // For a zero total the Declined outcome is never used, because that purchase succeeds
            // without the terminal.
            terminal.Outcome = outcome;
            // One item of quantity 2 at half the total keeps the items equal to GrandTotal, e.g. 2
            // × 6.17 = 12.34.
            var purchase = new TransactionData
            {
                TransactionType = TransactionType.PURCHASE,
                Sale = new Sale { GrandTotal = (decimal)total, SaleItems = { new SaleItem { ProductCode = "P1", Quantity = 2, Price = (decimal)total / 2 } } }
            };
            service.Start();
            service.SubmitTransaction(purchase);

            Until(() => kiosk.Repository.GetReloadTransaction(purchase.Id).Status == status);
            // ToString("c") uses the current culture, so the expected text follows the same
            // culture as the code under test.
            Assert.StartsWith(string.Format(result, ((decimal)total).ToString("c")), kiosk.Repository.GetReloadTransaction(purchase.Id).TransactionResult);
            using (var db = new KioskContext(System.IO.Path.Combine(kiosk.Folder, "kiosk.db")))
            {
                // A row is written to Sales only when the purchase succeeds.
                Assert.Equal(status == "SUCCESS" ? 1 : 0, db.Sales.Count());
            }
        }

        [Fact]
        public void Purchase_OfAHundredDollarsOrItemsOrMore_ReachesTheTerminalWhole_WhichDeclinesItOverItsLimits()
        {
            service.Start();
            // One case is over in amount (123.45 in two items) and one is over in item count (100
            // items at 1.00 / 100 = 0.01 each).
            foreach (var (total, quantity) in new[] { (123.45M, 2), (1.00M, 100) })
            {
                var purchase = new TransactionData
                {
                    TransactionType = TransactionType.PURCHASE,
                    Sale = new Sale { GrandTotal = total, SaleItems = { new SaleItem { ProductCode = "P1", Quantity = quantity, Price = total / quantity } } }
                };
                service.SubmitTransaction(purchase);
                // Waits for either final status; the declined text asserted next is what shows
                // that the terminal refused it.
                Until(() => kiosk.Repository.GetReloadTransaction(purchase.Id).Status is "SUCCESS" or "FAILURE");
                Assert.StartsWith("FAILURE DECLINED " + total.ToString("c"), kiosk.Repository.GetReloadTransaction(purchase.Id).TransactionResult);
            }
        }

        [Fact]
        public void SaleReply_ArrivingInChunks_CompletesOnceWhole()
        {
            terminal.CardBrand = "MASTERCARD";
            // The first command only serves to get a complete reply from the terminal, with
            // CardBrand set just above.
            var sale = new Service.CreditHandler.Commands.Swipe.SaleTransactionCommand(12.34M, 2);
            terminal.SubmitCommand(sale);
            var reply = sale.GetResponse();

            // A fresh command receives the captured reply in pieces, with no terminal involved.
            sale = new Service.CreditHandler.Commands.Swipe.SaleTransactionCommand(12.34M, 2);
            var cardNumbers = new ConcurrentBag<string>();
            // Records the card number at each completion, so the count shows how many times the
            // command completed.
            sale.CommandComplete += (s, e) => cardNumbers.Add(((Service.CreditHandler.Commands.Swipe.SaleTransactionCommand)s).Result.CardNumber);
            // A single byte on its own arrives before the reply.
            sale.SetResponse(new byte[] { 0x06 });
            // The split at 39 bytes leaves the reply incomplete after the first part; the
            // assertion below shows that no completion fired for it.
            sale.SetResponse(reply.Take(39).ToArray());
            sale.SetResponse(reply.Skip(39).ToArray());
            // Exactly one completion, after the last part, carrying card number "1111".
            Assert.Equal(new[] { "1111" }, cardNumbers);
            Assert.Equal("MASTERCARD", sale.Result.CardBrand);
        }
    }
}
