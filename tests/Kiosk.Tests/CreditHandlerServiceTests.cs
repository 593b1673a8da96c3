/*
 * Exercises CreditHandlerService as the app wires it: saving and redacting transactions,
 * resubmitting stored ones at Start, offline stored-value balances, retry and lifetime limits,
 * batching of open authorizations, and failure events. Each test calls Create to build a new
 * kiosk, service and client: the plain mock, or RecordingClient when the test needs to see what
 * the service handed over. It then starts the service and polls row status with Until, because
 * processing happens on the service's own loops. The shared collection keeps these tests from
 * running in parallel with CastlesPayTests, which also starts the service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DataModel;
using Microsoft.EntityFrameworkCore;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// CreditHandlerService joined as App joins it. One class: the service's cancellation source is static.
    /// </summary>
    [Collection("CreditHandlerService")]
    public sealed class CreditHandlerServiceTests : IDisposable
    {
        /// <summary>
        /// These three fields are null until Create runs; Dispose allows for that.
        /// </summary>
        private TestKiosk kiosk;
        private CreditHandlerService service;
        private MockCreditHandlerClient mock;

        /// <summary>
        /// The mock client, recording what the service hands it
        /// </summary>
        private class RecordingClient : MockCreditHandlerClient, ICreditHandlerClient
        {
            /// <summary>
            /// The service adds from its own threads, hence concurrent bags.
            /// </summary>
            public readonly ConcurrentBag<TransactionData> Processed = new ConcurrentBag<TransactionData>();
            public readonly ConcurrentBag<TransactionData> Batched = new ConcurrentBag<TransactionData>();
            public bool BatchFails;

            /// <summary>
            /// Passes no magnetic stripe reader to the mock.
            /// </summary>
            public RecordingClient(ICreditHandlerService service) : base(null, service) { }

            public new void ProcessTransaction(TransactionData transaction)
            {
                Processed.Add(transaction);
                // The base call still runs, so the transaction ends with the status the mock was
                // set to give.
                base.ProcessTransaction(transaction);
            }

            /// <summary>
            /// Unlike ProcessTransaction, this does not call the base method. It records the batch
            /// first, so a failing batch is still seen as handed over.
            /// </summary>
            public new void BatchTransactions(List<TransactionData> transactions)
            {
                transactions.ForEach(Batched.Add);
                if (BatchFails) throw new TimeoutException("the gateway did not answer");
            }
        }

        /// <summary>
        /// Returns the RecordingClient when recording is true and null otherwise. The mock field
        /// holds whichever client the service was given.
        /// </summary>
        private RecordingClient Create(bool recording, params (SettingNames, string)[] settings)
        {
            kiosk = new TestKiosk(settings);
            service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            var client = recording ? new RecordingClient(service) : null;
            mock = client ?? new MockCreditHandlerClient(kiosk.Devices.GetDevice<IMagneticStripeReader>(), service);
            service.SetCreditHandlerClient(mock);
            return client;
        }

        public void Dispose()
        {
            // A NullReferenceException from Stop is swallowed so that the pause and the kiosk
            // disposal still run.
            try { service?.Stop(); } catch (NullReferenceException) { }
            Thread.Sleep(300);  // the stopped loops see the cancelled source before the next test replaces it
            kiosk?.Dispose();
        }

        /// <summary>
        /// One item, quantity 1, priced at the whole total, so the items always add up to
        /// GrandTotal.
        /// </summary>
        private static TransactionData Purchase(string barcode, decimal total = 1M, bool offline = false) => new TransactionData
        {
            TransactionType = TransactionType.PURCHASE,
            Barcode = barcode,
            Offline = offline,
            Sale = new Sale { GrandTotal = total, SaleItems = { new SaleItem { ProductCode = "P1", Quantity = 1, Price = total } } }
        };

        /// <summary>
        /// Every reload is for 5, marked offline, and carries an empty AccountInfo. paymentId is
        /// the row id of the payment the reload is linked to, with 0 meaning no link.
        /// </summary>
        private static TransactionData Reload(string barcode, TransactionMethod method, int paymentId = 0) => new TransactionData
        {
            TransactionType = TransactionType.RELOAD,
            TransactionMethod = method,
            Barcode = barcode,
            ReloadAmount = 5M,
            ReloadTransactionId = paymentId,
            Offline = true,
            StoredValueInfo = new AccountInfo()
        };

        /// <summary>
        /// Reads the stored row through the Id that SubmitTransaction or SaveToDB put on the
        /// transaction.
        /// </summary>
        private Transaction Row(TransactionData transaction) => kiosk.Repository.GetReloadTransaction(transaction.Id);

        private string Status(TransactionData transaction) => Row(transaction).Status;

        private KioskContext Db() => new KioskContext(Path.Combine(kiosk.Folder, "kiosk.db"));

        private static void Until(Func<bool> condition) => Assert.True(TestKiosk.Eventually(condition, 10), "timed out");

        [Fact]
        public void SubmitTransaction_SavesPurchaseThenItsFinalStatusRedacted_AndSalesAndReloadsAreStored()
        {
            Create(false);
            service.Start();
            var purchase = Purchase("B1", 3M);
            purchase.TransactionId = "T-100";
            purchase.Token = "TOKEN1";
            purchase.CardSwipes.Add(new CardData { CardType = CardType.CC, Track2 = ";4111111111111111=2512?" });

            // The SUBMITTED row with the raw barcode and card track is expected to exist as soon
            // as SubmitTransaction returns, before any processing.
            service.SubmitTransaction(purchase);
            var row = Row(purchase);
            Assert.Equal("SUBMITTED", row.Status);
            Assert.Equal("B1", row.Barcode);
            Assert.Contains("4111111111111111", row.CardSwipeData);

            Until(() => Status(purchase) == "SUCCESS");
            row = Row(purchase);
            // Once the status is final, the barcode, token and card data are expected to be
            // replaced or stripped, while the sale data is kept.
            Assert.Equal("***REDACTED***", row.Barcode);
            Assert.Equal("***REDACTED***", row.Token);
            Assert.DoesNotContain("4111", row.CardSwipeData);
            Assert.Contains("P1", row.SaleData);

            service.SaveSalesToDB(purchase);
            service.SaveReloadToDB(Reload("B1", TransactionMethod.CASH));
            service.SaveReloadToDB(Reload("B1", TransactionMethod.MSR, purchase.Id));
            using (var db = Db())
            {
                var sale = db.Sales.Include(x => x.SaleItems).Single();
                Assert.Equal(("T-100", "P1"), (sale.TransactionId, sale.SaleItems.Single().ProductCode));
                var reloads = db.Reloads.OrderBy(x => x.Id).ToList();
                // A cash reload has no payment transaction. The card reload takes CREDIT and the
                // purchase's TransactionId "T-100" through the row id it was given.
                Assert.Equal((PaymentTypes.CASH, (string)null), (reloads[0].PaymentTypeId, reloads[0].PaymentTransactionId));
                Assert.Equal((PaymentTypes.CREDIT, "T-100"), (reloads[1].PaymentTypeId, reloads[1].PaymentTransactionId));
            }
        }

        [Fact]
        public void Failures_ReachSubscribers()
        {
            Create(false);
            var messages = new ConcurrentBag<string>();
            service.ClientFailure += (s, e) => messages.Add("client " + e);
            service.TransactionFailure += (s, e) => messages.Add("transaction " + e);
            service.TransactionReversed += (s, e) => messages.Add("reversed " + e);
            service.AuthorizationFailure += (s, e) => messages.Add("authorization " + e);
            service.PendingOfflineTransactions += (s, e) => messages.Add("pending " + e);
            // The failure status is set before Start, so the first processing attempt already
            // fails.
            mock.SetTransactionOutputStatus(CreditHandlerTransactionStatus.FAILURE);
            service.Start();

            var purchase = Purchase("B1");
            service.SubmitTransaction(purchase);
            service.OnClientFailure("no client");
            service.ReverseTransaction("undone");
            service.OnAuthorizationFailure("declined");
            service.OnPendingOfflineTransactions(2);

            // A transaction failure message starts with "Transaction ID: " followed by the row id
            // and a space; the trailing space keeps id 1 from matching 10.
            Until(() => messages.Any(x => x.StartsWith($"transaction Transaction ID: {purchase.Id} ")));
            Assert.Equal("FAILURE", Status(purchase));
            Assert.Contains("client no client", messages);
            Assert.Contains("reversed undone", messages);
            Assert.Contains("authorization declined", messages);
            Assert.Contains("pending There are 2 offline transactions pending", messages);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Start_FailsAbandoned_ResubmitsOfflineOnesAsSettingsAllow_AndLinksCardReloads(bool offlineSettingsOn)
        {
            // The lifetime of 30 days fails the 40-day-old purchase. The two offline settings
            // decide whether offline sales and card-linked reloads are resubmitted at Start.
            var client = Create(true, (SettingNames.CREDITHANDLER_MAXLIFETIME, "30"),
                (SettingNames.CREDITHANDLER_OFFLINESALES, offlineSettingsOn.ToString()),
                (SettingNames.CREDITHANDLER_OFFLINECREDITCARDSALES, offlineSettingsOn.ToString()));
            var old = Purchase("O1");
            old.TransactionDate = DateTime.Now.AddDays(-40);
            var payment = Purchase("M1");
            payment.TransactionId = "P-1";
            payment.Status = CreditHandlerTransactionStatus.SUCCESS;
            // The payment is saved first, as SUCCESS, so its row id exists for cardReload to point
            // at, and it is not resubmitted itself.
            payment.Id = service.SaveToDB(payment);
            var cash = Reload("C1", TransactionMethod.CASH);
            var sale = Purchase("S1", offline: true);
            var cardReload = Reload("M1", TransactionMethod.MSR, payment.Id);
            // Row id 9999 is expected not to exist, so this reload links to no payment.
            var orphan = Reload("X1", TransactionMethod.MSR, 9999);
            foreach (var transaction in new[] { old, cash, sale, cardReload, orphan })
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                transaction.Id = service.SaveToDB(transaction);
            }

            service.Start();

            // With the settings off, only the cash reload is resubmitted. With them on, the
            // offline sale and the card reload are resubmitted too.
            var resubmitted = offlineSettingsOn ? new[] { cash, sale, cardReload } : new[] { cash };
            Until(() => resubmitted.All(x => Status(x) == "SUCCESS"));
            Assert.Equal("FAILURE", Status(old));
            // Compares sorted ids, so this proves exactly these rows reached the client: the old
            // purchase and the orphan never did.
            Assert.Equal(resubmitted.Select(x => x.Id).OrderBy(x => x), client.Processed.Select(x => x.Id).OrderBy(x => x));
            // With the settings on, the orphan fails because its payment cannot be found. With
            // them off, it is left untouched.
            Assert.Equal(offlineSettingsOn ? "FAILURE" : "SUBMITTED", Status(orphan));
            if (offlineSettingsOn)
            {
                // The resubmitted card reload carries its payment's row as ReloadTransaction,
                // loaded through ReloadTransactionId.
                Assert.Equal("P-1", client.Processed.Single(x => x.Id == cardReload.Id).ReloadTransaction.TransactionId);
            }
        }

        [Fact]
        public void OfflineStoredValue_BalancesFollowPurchasesAndReloads_AndCanRunOfflineFollowsTypeAndSettings()
        {
            Create(false, (SettingNames.CREDITHANDLER_OFFLINESALES, "true"), (SettingNames.CREDITHANDLER_OFFLINESALESDEFAULTBALANCE, "10"));
            // An account with no stored balance starts at the configured default of 10.
            Assert.Equal(10M, service.GetOfflineBalance("A1").Amount);

            var purchase = Purchase("A1", 3M);
            Assert.True(service.PurchaseOffline(purchase));
            // 10 - 3 = 7, in both the stored balance and the purchase's StoredValueInfo. The cash
            // reload of 5 then gives 12.
            Assert.Equal((7M, 7M), (service.GetOfflineBalance("A1").Amount, purchase.StoredValueInfo.Balance));
            Assert.True(service.ReloadOffline(Reload("A1", TransactionMethod.CASH)));
            Assert.Equal(12M, service.GetOfflineBalance("A1").Amount);

            var tooDear = Purchase("A1", 20M);
            // 20 is more than the balance of 12: the purchase may still run offline, but it is
            // flagged with InsufficientFunds instead of being refused.
            Assert.True(service.CanRunOffline(tooDear) && tooDear.InsufficientFunds);
            var affordable = Purchase("A1", 2M);
            Assert.True(service.CanRunOffline(affordable) && !affordable.InsufficientFunds);
            Assert.True(service.CanRunOffline(Reload("A1", TransactionMethod.CASH)));
            var card = Purchase(null);
            card.CardSwipes.Add(new CardData { CardType = CardType.CreditCard, Track2 = ";4111111111111111=2512?" });
            // The card purchase has no barcode, and offline credit card sales were never enabled
            // for this kiosk.
            Assert.False(service.CanRunOffline(card));   // offline credit card sales are off
            Assert.False(service.CanRunOffline(new TransactionData { TransactionType = TransactionType.BALANCEINQUIRY, Barcode = "A1" }));

            // a final transaction brings its account's balance into the offline balances
            service.Start();
            var online = Purchase("A2");
            online.StoredValueInfo = new AccountInfo { AccountId = "acc", Balance = 4M, Attributes = new Dictionary<string, string>() };
            service.SubmitTransaction(online);
            // The account's balance of 4 from the final online transaction replaces the default
            // for A2 rather than being added to it.
            Until(() => service.GetOfflineBalance("A2").Amount == 4M);
            Assert.Equal("acc", service.GetOfflineBalance("A2").AccountId);

            kiosk.Configuration.SaveToDB(SettingNames.CREDITHANDLER_OFFLINESALES, "false");
            // The setting saved to the database takes effect without a restart: balances and
            // offline runs are refused at once.
            Assert.Null(service.GetOfflineBalance("A1"));
            Assert.False(service.CanRunOffline(affordable));
        }

        [Fact]
        public void Processor_FailsTooManyAttemptsTooOldAndOfflineInquiries_AndHoldsPurchaseWhileItsReloadIsPending()
        {
            // A limit of 2 attempts fails the purchase that already has 3, and a lifetime of 30
            // days fails the one dated 31 days ago.
            var client = Create(true, (SettingNames.CREDITHANDLER_MAXNUMBEROFATTEMPTS, "2"), (SettingNames.CREDITHANDLER_MAXLIFETIME, "30"));
            var failures = new ConcurrentBag<string>();
            service.TransactionFailure += (s, e) => failures.Add(e);
            service.Start();

            var control = Purchase("V1", offline: true);
            var held = Purchase("W1", offline: true);
            var pendingReload = Reload("W1", TransactionMethod.CASH);
            // Because the reload on W1 is not due yet, the offline purchase on the same barcode W1
            // must wait behind it.
            pendingReload.LastAttempt = DateTime.Now;   // not due again for the retry interval
            var tooMany = Purchase("F1");
            tooMany.NumberOfAttempts = 3;
            var tooOld = Purchase("F2");
            tooOld.TransactionDate = DateTime.Now.AddDays(-31);
            var inquiry = new TransactionData { TransactionType = TransactionType.BALANCEINQUIRY, Barcode = "F3", Offline = true };
            var offlineCard = Purchase(null, offline: true);   // the mock has no offline credit cards
            // These four are expected to fail without ever reaching the client.
            var failed = new[] { tooMany, tooOld, inquiry, offlineCard };
            foreach (var transaction in new[] { control, held, pendingReload }.Concat(failed))
            {
                service.SubmitTransaction(transaction);
            }

            Until(() => Status(control) == "SUCCESS" && failed.All(x => Status(x) == "FAILURE"));
            Assert.Equal("SUBMITTED", Status(held));
            // Only the control purchase reaches the client: the held purchase and the not-yet-due
            // reload stay unprocessed, and the failed ones are rejected before the client.
            Assert.Equal(new[] { control.Id }, client.Processed.Select(x => x.Id));
            // Polls separately because the failure events may arrive after the status rows change.
            Until(() => failed.All(x => failures.Any(f => f.StartsWith($"Transaction ID: {x.Id} "))));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BatchProcessor_HandsOpenAuthorizationsToTheClient_AndWaitsForTheNextBatchEvenAfterAFailure(bool batchFails)
        {
            var client = Create(true);
            // OPENAUTH leaves the purchase open after processing, so it becomes something to
            // batch.
            client.SetTransactionOutputStatus(CreditHandlerTransactionStatus.OPENAUTH);
            client.BatchFails = batchFails;
            service.Start();
            var purchase = Purchase("B1");
            service.SubmitTransaction(purchase);
            Until(() => Status(purchase) == "OPENAUTH");

            // the batch runs as the service starts and then every 10 minutes
            service.Stop();
            Thread.Sleep(300);
            service.Start();
            Until(() => client.Batched.Any(x => x.Id == purchase.Id));
            var batched = client.Batched.Count;
            Thread.Sleep(500);
            // The count is unchanged half a second later, so a failed batch is not retried
            // straight away; it waits like a successful one.
            Assert.Equal(batched, client.Batched.Count);
        }

        [Fact]
        public void GetPendingTransactionsCount_CountsTransactionsDueForAnotherAttempt()
        {
            Create(false);
            // A SUBMITTED result leaves the purchase due for another attempt, which is what the
            // pending count counts.
            mock.SetTransactionOutputStatus(CreditHandlerTransactionStatus.SUBMITTED);
            service.Start();
            var purchase = Purchase("B1");
            service.SubmitTransaction(purchase);
            Until(() => service.GetPendingTransactionsCount() == 1);

            mock.SetTransactionOutputStatus(CreditHandlerTransactionStatus.SUCCESS);
            // After the mock switches to SUCCESS, the purchase is expected to finish on a later
            // attempt, which drops the count to 0.
            Until(() => Status(purchase) == "SUCCESS" && service.GetPendingTransactionsCount() == 0);
        }
    }
}
