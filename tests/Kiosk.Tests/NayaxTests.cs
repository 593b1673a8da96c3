/*
 * Drives CreditHandlerService with a `Nayax` client over a test terminal device and a stub HTTP
 * server, and checks terminal card sales and balance requests made by card barcode. Each instance
 * starts the stub server and builds a TestKiosk whose settings point at it. It takes the attached
 * terminal from the kiosk's devices, hands that same terminal to the client and to the tests, then
 * starts the service. Tests submit transactions, press the terminal's buttons by hand (Begin,
 * Approve, Decline) and poll the repository until the saved row is final. The xUnit collection
 * attribute keeps this class from running at the same time as other classes in that collection.
 */
using System.IO;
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
    /// The Nayax client in CreditHandlerService, with the Nayax terminal stand-in and the Nayax Lynx stand-in
    /// </summary>
    [Collection("CreditHandlerService")]
    public sealed class NayaxTests : System.IDisposable
    {
        private readonly Stubs.StubServer stubs = new Stubs.StubServer();
        private readonly TestKiosk kiosk;
        private readonly CreditHandlerService service;
        /// <summary>
        /// Held as the concrete NayaxTerminal, cast from the device the kiosk attached because its
        /// settings list NayaxTerminal, so tests can call Begin, Approve and Decline and read
        /// SessionAmount and CancelledSessions.
        /// </summary>
        private readonly NayaxTerminal terminal;

        public NayaxTests()
        {
            stubs.Start();
            kiosk = new TestKiosk((SettingNames.NAME, "KIOSK-T"), (SettingNames.DEVICES_ATTACHED, "NayaxTerminal"),
                (SettingNames.CREDITHANDLER_NAYAXLYNX_URL, stubs.BaseUrl + "/nayaxlynx"),
                (SettingNames.CREDITHANDLER_NAYAXLYNX_USERNAME, stubs.NayaxLynx.Usr),
                (SettingNames.CREDITHANDLER_NAYAXLYNX_PASSWORD, stubs.NayaxLynx.Pwd),
                (SettingNames.CREDITHANDLER_NAYAXLYNX_TOKENID, stubs.NayaxLynx.TokenId));
            terminal = (NayaxTerminal)kiosk.Devices.GetDevice<INayaxTerminal>();
            service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            // The client shares the tests' terminal instance, so the button presses the tests make
            // reach the sale the client is running.
            service.SetCreditHandlerClient(new Nayax(terminal, service, kiosk.Configuration));
            service.Start();
        }

        public void Dispose()
        {
            service.Stop();
            // The pause after Stop leaves time for work still under way in the service to end
            // before the stub server and the kiosk it uses are disposed.
            Thread.Sleep(300);
            stubs.Dispose();
            kiosk.Dispose();
        }

        private TransactionData Submit(TransactionData transaction)
        {
            service.SubmitTransaction(transaction);
            return transaction;
        }

        /// <summary>
        /// Polls the saved row rather than the TransactionData, waiting for SUCCESS or FAILURE, and
        /// fails with "timed out" after the given seconds (10 by default).
        /// </summary>
        private void Final(TransactionData transaction, int seconds = 10) =>
            Assert.True(TestKiosk.Eventually(() => kiosk.Repository.GetReloadTransaction(transaction.Id).Status is "SUCCESS" or "FAILURE", seconds), "timed out");

        private TransactionData Sale(decimal total)
        {
            // A GET with one item priced at the whole total. After submitting, it waits until the
            // terminal shows a session for that amount, presents a card with Begin and leaves the
            // outcome to the caller.
            var sale = Submit(new TransactionData { TransactionType = TransactionType.GET, Sale = new Sale { GrandTotal = total, SaleItems = { new SaleItem { ProductCode = "P1", Quantity = 1, Price = total } } } });
            Assert.True(TestKiosk.Eventually(() => terminal.SessionAmount == total), "no session");
            terminal.Begin();
            return sale;
        }

        [Fact]
        public void TerminalSale_ApprovedIsSaved_DeclinedFails_TimedOutCancelsTheSession()
        {
            var approved = Sale(3.5M);
            terminal.Approve();
            Final(approved);
            var declined = Sale(2M);
            terminal.Decline();
            Final(declined);
            var timedOut = Sale(1M);
            // No button is pressed, so the sale can only end by the client giving up on it; the
            // longer 25 s wait allows for that.
            Final(timedOut, 25);

            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, approved.Status);
            Assert.Equal((CreditHandlerTransactionStatus.FAILURE, CreditHandlerTransactionStatus.FAILURE), (declined.Status, timedOut.Status));
            Assert.Equal(("FAILURE", "FAILURE - TIMED OUT"), (declined.TransactionResult, timedOut.TransactionResult));
            // Exactly one session was cancelled, the timed-out one, and none is left open, so the
            // declined sale did not count as a cancel.
            Assert.Equal((1, (decimal?)null), (terminal.CancelledSessions, terminal.SessionAmount));
            using (var db = new KioskContext(Path.Combine(kiosk.Folder, "kiosk.db")))
            {
                // Only the approved sale reaches the Sales table, so Single finds it, and its
                // TransactionId matches the one set on the transaction.
                var sale = db.Sales.Single();
                Assert.Equal((3.5M, PaymentTypes.CreditSale, approved.TransactionId), (sale.GrandTotal, sale.PaymentTypeId, sale.TransactionId));
            }
        }

        [Fact]
        public void TerminalSale_BegunOnTheTerminalsThread_WaitsForTheCard()
        {
            // This test calls ProcessTransaction on its own client on a separate thread instead of
            // going through the service, so the blocking call and the terminal presses run side by
            // side.
            var nayax = new Nayax(terminal, service, kiosk.Configuration);
            for (int i = 0; i < 100; i++)
            {
                var sale = new TransactionData { TransactionType = TransactionType.GET, Sale = new Sale { GrandTotal = 1M, SaleItems = { new SaleItem { ProductCode = "P1", Quantity = 1, Price = 1M } } } };
                var purchase = new Thread(() => nayax.ProcessTransaction(sale));
                purchase.Start();
                Assert.True(TestKiosk.Eventually(() => terminal.SessionAmount == 1M), "no session");
                // Begin and Approve come from the test thread while ProcessTransaction blocks; the
                // 5 ms gap and the 100 rounds vary the timing, and every round must still end in
                // SUCCESS after Join.
                terminal.Begin();
                Thread.Sleep(5);
                terminal.Approve();
                purchase.Join();
                Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, sale.Status);
            }
        }

        [Fact]
        public void Lynx_InquiryGivesTheCredit_CashAddRaisesIt_UnknownCardFails()
        {
            var inquiry = Submit(new TransactionData { TransactionType = TransactionType.INQUIRY, Barcode = "7000001" });
            var add = Submit(new TransactionData { TransactionType = TransactionType.CASHADD, TransactionMethod = TransactionMethod.CASH, Barcode = "7000002", ReloadAmount = 5M });
            var unknown = Submit(new TransactionData { TransactionType = TransactionType.INQUIRY, Barcode = "7999999" });
            // All three are submitted before any wait, then each is awaited in turn.
            new[] { inquiry, add, unknown }.ToList().ForEach(x => Final(x));

            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 12M), (inquiry.Status, inquiry.StoredValueInfo.Balance));
            // The card held 0.5 before the add of 5, since 0.5 + 5 = 5.5, and the stub's own card
            // record shows the same new balance.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 5.5M, 5.5M), (add.Status, add.StoredValueInfo.Balance, stubs.NayaxLynx.Cards["7000002"]));
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, unknown.Status);
            using (var db = new KioskContext(Path.Combine(kiosk.Folder, "kiosk.db")))
            {
                // Only the cash add writes a Reloads row; the two inquiries write none.
                Assert.Equal((5M, PaymentTypes.CASH), (db.Reloads.Single().ReloadAmount, db.Reloads.Single().PaymentTypeId));
            }

            // a server that answers the reload with an error and no JSON body (a path it does not serve): the reload fails
            kiosk.Configuration.SaveToDB(SettingNames.CREDITHANDLER_NAYAXLYNX_URL, stubs.BaseUrl + "/lynx");
            var refused = Submit(new TransactionData { TransactionType = TransactionType.CASHADD, TransactionMethod = TransactionMethod.CASH, Barcode = "7000002", ReloadAmount = 5M });
            Final(refused);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, refused.Status);
        }
    }
}
