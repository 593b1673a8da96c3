/*
 * Runs CreditHandlerService with a `OneCard` client that is given a `Heartland` client, both
 * pointed at one stub HTTP server, and checks how swiped cards are handled. Each test builds track
 * data from a card number and lets the service type the swipe with GetCardDataType. It then
 * submits the transaction and polls the saved row until it is final. Stored value cards are
 * charged and queried on the OneCard paths, while the card in the credit card test goes through
 * the Heartland paths. The stub's Logins counter shows how often the operator login ran.
 */
using System.Threading;
using DataModel;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The OneCard client in CreditHandlerService, against the OneCard stand-in
    /// </summary>
    [Collection("CreditHandlerService")]
    public sealed class OneCardTests : System.IDisposable
    {
        /// <summary>
        /// Three card numbers the stub answers differently: one with funds, one with a small
        /// balance and one it does not know.
        /// </summary>
        private const string CARD = "6277220000001234", LOW = "6277220000005678", UNKNOWN = "6277220000009999";
        private readonly Stubs.StubServer stubs = new Stubs.StubServer();
        private readonly TestKiosk kiosk;
        private readonly CreditHandlerService service;

        public OneCardTests()
        {
            stubs.Start();
            kiosk = new TestKiosk((SettingNames.CREDITHANDLER_ONECARD_URL, stubs.BaseUrl + "/onecard"),
                (SettingNames.CREDITHANDLER_ONECARD_DEVKEY, stubs.OneCard.DevKey),
                (SettingNames.CREDITHANDLER_ONECARD_OPERATORID, stubs.OneCard.OperatorID),
                (SettingNames.CREDITHANDLER_ONECARD_PIN, stubs.OneCard.PIN),
                (SettingNames.CREDITHANDLER_ONECARD_TERMINALID, "T1"),
                (SettingNames.CREDITHANDLER_HEARTLAND_URI, stubs.BaseUrl + "/portico"),
                (SettingNames.CREDITHANDLER_HEARTLAND_USERNAME, stubs.Portico.UserName),
                (SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD, stubs.Portico.Password));
            service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            service.SetCreditHandlerClient(new OneCard(service, new Heartland(kiosk.Configuration, service), kiosk.Configuration));
            service.Start();
        }

        public void Dispose()
        {
            service.Stop();
            // Leaves time for the service's remaining work to end before the stub server and the
            // kiosk go away.
            Thread.Sleep(300);
            stubs.Dispose();
            kiosk.Dispose();
        }

        /// <summary>
        /// A swiped card, typed by the service as it is read, submitted; waits until it is saved final
        /// </summary>
        private TransactionData Run(TransactionType type, string card, decimal total = 0M, string reversed = null)
        {
            // GetCardDataType types the swipe from this track data before submission, so the
            // transaction carries an already typed card.
            var swipe = new CardData { Track2 = $";{card}=2512101?", Track2Masked = $";{card}=2512?" };
            service.GetCardDataType(swipe);
            // TransactionId is set only for refunds, where it names the sale being reversed; it is
            // null otherwise.
            var transaction = new TransactionData { TransactionType = type, CardSwipes = { swipe }, Sale = new Sale { GrandTotal = total }, TransactionId = reversed };
            service.SubmitTransaction(transaction);
            Assert.True(TestKiosk.Eventually(() => kiosk.Repository.GetReloadTransaction(transaction.Id).Status is "SUCCESS" or "FAILURE", 15), "timed out");
            return transaction;
        }

        [Fact]
        public void Purchase_LowersTheBalanceOrDeclines_InquiryGivesIt_AllOnOneOperatorLogin()
        {
            var purchase = Run(TransactionType.PURCHASE, CARD, 4.25M);
            // 15.75 left after a 4.25 purchase means CARD held 20 before; the account id and new
            // balance come back in StoredValueInfo.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "OC-1234", 15.75M), (purchase.Status, purchase.StoredValueInfo.AccountId, purchase.StoredValueInfo.Balance));
            // LOW holds 1.5, as the inquiry below shows, so a purchase of 2 is declined.
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(TransactionType.PURCHASE, LOW, 2M).Status);

            var inquiry = Run(TransactionType.INQUIRY, LOW);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 1.5M), (inquiry.Status, inquiry.StoredValueInfo.Balance));
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(TransactionType.INQUIRY, UNKNOWN).Status);

            // a stored value card is not refunded (refunds go to Heartland for credit cards)
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(TransactionType.REFUND, CARD, 4.25M).Status);
            // Neither the decline nor the refused refund moved a balance: 15.75 and 1.5 remain.
            Assert.Equal((15.75M, 1.5M), (stubs.OneCard.Accounts[CARD].Balance, stubs.OneCard.Accounts[LOW].Balance));
            // Every OneCard call above shared a single operator login.
            Assert.Equal(1, stubs.OneCard.Logins);

            // logged in, then the server cannot be reached: the purchase fails
            kiosk.Configuration.SaveToDB(SettingNames.CREDITHANDLER_ONECARD_URL, "http://127.0.0.1:1/onecard");
            // Nothing answers on port 1 of the loopback address, so this purchase fails even
            // though a login is already held.
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(TransactionType.PURCHASE, CARD, 1M).Status);
        }

        [Fact]
        public void CreditCard_SaleAndRefund_ThroughHeartland()
        {
            const string VISA = "4012002000060016";
            var sale = Run(TransactionType.PURCHASE, VISA, 5M);
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, sale.Status);
            // The refund passes the sale's TransactionId2 as the id of the transaction to reverse.
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, Run(TransactionType.REFUND, VISA, 5M, sale.TransactionId2).Status);
            // No OneCard login took place, so the credit card never reached the OneCard paths.
            Assert.Equal(0, stubs.OneCard.Logins);
        }
    }
}
