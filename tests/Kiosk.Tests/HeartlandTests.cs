/*
 * Exercises the Heartland client registered in a running CreditHandlerService, with every endpoint
 * URI pointed at a StubServer whose accounts and limits the tests then inspect. The constructor
 * starts the stubs, builds a TestKiosk from settings, wires the client into the service and starts
 * it, and Dispose tears these down in reverse. Most tests build a TransactionData with Purchase or
 * by hand and pass it through Run, which submits it and polls the repository until the saved
 * status is final. They then assert on the same object, which the service fills in. The Portico
 * test instead calls client methods directly, without Run.
 */
using System;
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
    /// The Heartland client in CreditHandlerService, against the Portico, USConnect and VE Cash stand-ins
    /// </summary>
    [Collection("CreditHandlerService")]
    public sealed class HeartlandTests : IDisposable
    {
        /// <summary>
        /// In these tests VISA is approved and MC is declined by stubs.Portico. UC is a barcode
        /// with an account in stubs.USConnect. VE begins with the "VE" value set as
        /// CREDITHANDLER_CASHCARD_PREFIX in the constructor.
        /// </summary>
        private const string VISA = "4012002000060016", MC = "5473500000000014", UC = "62772200000001", VE = "VE0000000001";
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test starts with fresh stub
        /// accounts and limits. The VISA limit traces back to 100 in each test: 87.5 after a 12.5
        /// sale, 90 after a 10 load, and 70 after a 30 auth plus a reversed 5 sale.
        /// </summary>
        private readonly Stubs.StubServer stubs = new Stubs.StubServer();
        private readonly TestKiosk kiosk;
        private readonly CreditHandlerService service;
        private readonly Heartland heartland;

        public HeartlandTests()
        {
            // The stubs are started first because the settings below take BaseUrl, the Portico
            // user name and password, the USConnect token and the first VeCash web token from
            // them. This way the client presents exactly what the stubs check.
            stubs.Start();
            kiosk = new TestKiosk((SettingNames.NAME, "KIOSK-T"),
                (SettingNames.CREDITHANDLER_HEARTLAND_URI, stubs.BaseUrl + "/portico"),
                (SettingNames.CREDITHANDLER_HEARTLAND_USERNAME, stubs.Portico.UserName),
                (SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD, stubs.Portico.Password),
                (SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTURI, stubs.BaseUrl + "/usconnect/"),
                (SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTTOKEN, stubs.USConnect.Token),
                (SettingNames.CREDITHANDLER_CASHCARD_URI, stubs.BaseUrl + "/vecash"),
                (SettingNames.STOREDVALUECARD_WEBTOKEN, stubs.VeCash.WebTokens.First()),
                (SettingNames.CREDITHANDLER_CASHCARD_PREFIX, "VE"));
            // The client takes the service in its constructor and is then registered back on it
            // with SetCreditHandlerClient. Start is called only after a client is set.
            service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            heartland = new Heartland(kiosk.Configuration, service);
            service.SetCreditHandlerClient(heartland);
            service.Start();
        }

        public void Dispose()
        {
            // The service is stopped and given 300 ms before the stub server it calls and the
            // kiosk it writes to are disposed.
            service.Stop();
            Thread.Sleep(300);
            stubs.Dispose();
            kiosk.Dispose();
        }

        /// <summary>
        /// Builds track-2 style swipe text with a ';' start, an '=' separator and a '?' end. The
        /// masked copy keeps the first six characters and everything from index 12, so VISA gives
        /// ";401200******0016=2512?" and a 14-digit number keeps only its last two digits.
        /// </summary>
        private static CardData Card(string number) => new CardData { Track2 = $";{number}=2512101?", Track2Masked = $";{number.Substring(0, 6)}******{number.Substring(12)}=2512?" };

        /// <summary>
        /// When card is given, the transaction pays with that one swipe. Otherwise the swipe list
        /// is empty and the barcode picks the stored-value account to charge. The sale holds one
        /// item priced at the full total, so GrandTotal and the item price agree.
        /// </summary>
        private static TransactionData Purchase(decimal total, string barcode = null, string card = null) => new TransactionData
        {
            TransactionType = TransactionType.StoredValuePurchase,
            Barcode = barcode,
            CardSwipes = card == null ? new List<CardData>() : new List<CardData> { Card(card) },
            Sale = new Sale { GrandTotal = total, SaleItems = { new SaleItem { ProductCode = "P1", ScannedBarcode = "0001", Quantity = 1, Price = total } } }
        };

        /// <summary>
        /// Submits the transaction and waits until it is saved final, the client's last step
        /// </summary>
        private TransactionData Run(TransactionData transaction)
        {
            service.SubmitTransaction(transaction);
            // Polls the saved reload-transaction row by Id until its Status string is SUCCESS or
            // FAILURE, passing 15 as Eventually's limit. A declined transaction ends the wait just
            // as an approved one does.
            Assert.True(TestKiosk.Eventually(() => kiosk.Repository.GetReloadTransaction(transaction.Id).Status is "SUCCESS" or "FAILURE", 15), "timed out");
            // The same instance is returned, and callers assert on the status, codes and balances
            // the service wrote onto it.
            return transaction;
        }

        /// <summary>
        /// Opens a separate KioskContext on the kiosk's database file so tests can read what the
        /// service saved. Callers dispose it with using.
        /// </summary>
        private KioskContext Db() => new KioskContext(Path.Combine(kiosk.Folder, "kiosk.db"));

        [Fact]
        public void CreditSale_ApprovedWithAuthCodeAndSaleSaved_DeclinedFails_ZeroTotalNeedsNoCall()
        {
            // Three runs in sequence: 12.5 approved on VISA, 25 declined on MC, and 0 on MC. The
            // zero run succeeds with a "Zero amount" result even though MC declines payments.
            var approved = Run(Purchase(12.5M, card: VISA));
            var declined = Run(Purchase(25M, card: MC));
            var zero = Run(Purchase(0M, card: MC));

            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, approved.Status);
            // The authorization code is six digits followed by the card brand in brackets.
            Assert.Matches(@"^\d{6} \(Visa\)$", approved.AuthorizationCode);
            // The stub's VISA limit after the 12.5 charge is 100 − 12.5 = 87.5.
            Assert.Equal(87.5M, stubs.Portico.Cards[VISA].Limit);
            using (var db = Db())
                Assert.Equal(approved.TransactionId, db.Sales.Single(x => x.GrandTotal == 12.5M).TransactionId);
            // A decline gives FAILURE and leaves AuthorizationCode null.
            Assert.Equal((CreditHandlerTransactionStatus.FAILURE, (string)null), (declined.Status, declined.AuthorizationCode));
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, zero.Status);
            Assert.StartsWith("SUCCESS - Zero amount", zero.TransactionResult);
        }

        [Fact]
        public void UsConnect_AccountDetails_Purchase_InsufficientFunds_PromoCode_Reversal()
        {
            // The details lookup finds UC by barcode and fills StoredValueInfo with its account
            // id, its balance and string attributes such as Active and Points_Balance.
            var details = Run(new TransactionData { TransactionType = TransactionType.StoredValueAccountDetails, Barcode = UC });
            Assert.Equal(("UC-1001", 25M, "True", "120"), (details.StoredValueInfo.AccountId, details.StoredValueInfo.Balance, details.StoredValueInfo.Attributes["Active"], details.StoredValueInfo.Attributes["Points_Balance"]));

            // Balance trace: 25 − 10 = 15. A 16 purchase then exceeds 15 and fails with
            // InsufficientFunds set. The WELCOME5 promo adds 5 to reach 20 and fails on a second
            // redemption.
            var purchase = Run(Purchase(10M, UC));
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 15M), (purchase.Status, purchase.StoredValueInfo.Balance));
            var tooDear = Run(Purchase(16M, UC));
            Assert.True(tooDear.Status == CreditHandlerTransactionStatus.FAILURE && tooDear.InsufficientFunds);

            var promo = Run(new TransactionData { TransactionType = TransactionType.StoredValueRedeemPromoCode, Barcode = UC, PromoCode = "WELCOME5" });
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 20M, "5.00"), (promo.Status, promo.StoredValueInfo.Balance, promo.StoredValueInfo.Attributes["Redeemed_Credit"]));
            var again = Run(new TransactionData { TransactionType = TransactionType.StoredValueRedeemPromoCode, Barcode = UC, PromoCode = "WELCOME5" });
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, again.Status);

            // a reversal names the purchase by the reference it was sent with
            var reversal = Run(new TransactionData { TransactionType = TransactionType.Reversal, Barcode = UC, TransactionId = purchase.TransactionId2 });
            // Reversing the 10 purchase is checked on the stub account itself: 20 + 10 = 30.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 30M), (reversal.Status, stubs.USConnect.Accounts[UC].available_balance));
            // A second reversal of the same purchase fails.
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(new TransactionData { TransactionType = TransactionType.Reversal, Barcode = UC, TransactionId = purchase.TransactionId2 }).Status);
        }

        [Fact]
        public void UsConnect_QuadCard_DetailsAndPurchaseByItsAccountInfo_NumberNotStored()
        {
            const string QUAD = "5857100000000001";
            // Adds a second account to stubs.USConnect under the key that the QUAD barcode
            // resolves to, so both the details lookup and the purchase find UC-QUAD.
            stubs.USConnect.Accounts["quadbb~585710000000000"] = new Stubs.USConnect.Account { account_Id = "UC-QUAD", available_balance = 10M, active = true };

            var details = Run(new TransactionData { TransactionType = TransactionType.StoredValueAccountDetails, Barcode = QUAD });
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "UC-QUAD"), (details.Status, details.StoredValueInfo?.AccountId));

            var purchase = Run(Purchase(4M, QUAD));
            // 10 − 4 = 6 after the purchase.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 6M), (purchase.Status, purchase.StoredValueInfo.Balance));
            using (var db = Db())
                Assert.DoesNotContain("585710", db.Transactions.Single(x => x.Id == purchase.Id).TransactionData);
        }

        [Fact]
        public void UsConnect_LoadByCashAndByCard_CardSaleFirstThenLoad_ReloadSavedWithItsPayment()
        {
            // A cash load of 5 lifts UC from 25 to 30.
            var cash = Run(new TransactionData { TransactionType = TransactionType.StoredValueLoad, TransactionMethod = TransactionMethod.Cash, Barcode = UC, ReloadAmount = 5M });
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 30M), (cash.Status, cash.StoredValueInfo.Balance));

            var card = new TransactionData { TransactionType = TransactionType.StoredValueLoad, TransactionMethod = TransactionMethod.Card, Barcode = UC, ReloadAmount = 10M, CardSwipes = { Card(VISA) } };
            // Classifies the swipe first, which sets its CardType as GetCardDataType_ByBin checks,
            // before the card load is submitted.
            service.GetCardDataType(card.CardSwipes[0]);
            Run(card);
            // A card load makes a card sale, kept in ReloadTransaction, and then the load. Both
            // succeed, the balance goes from 30 to 40, and the VISA limit drops from 100 to 90.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, CreditHandlerTransactionStatus.SUCCESS, 40M), (card.ReloadTransaction.Status, card.Status, card.StoredValueInfo.Balance));
            Assert.Equal(90M, stubs.Portico.Cards[VISA].Limit);
            using (var db = Db())
            {
                // Reloads ordered by Id follow submission order. The cash load is saved with
                // PaymentTypes.CASH. The card load is saved with PaymentTypes.CREDIT and the card
                // sale's TransactionId as its PaymentTransactionId.
                var reloads = db.Reloads.OrderBy(x => x.Id).ToList();
                Assert.Equal((PaymentTypes.CASH, 5M), (reloads[0].PaymentTypeId, reloads[0].ReloadAmount));
                Assert.Equal((PaymentTypes.CREDIT, card.ReloadTransaction.TransactionId), (reloads[1].PaymentTypeId, reloads[1].PaymentTransactionId));
            }

            // a declined card sale loads nothing
            var declined = new TransactionData { TransactionType = TransactionType.StoredValueLoad, TransactionMethod = TransactionMethod.Card, Barcode = UC, ReloadAmount = 50M, CardSwipes = { Card(MC) } };
            service.GetCardDataType(declined.CardSwipes[0]);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(declined).Status);
            // After the MC sale is declined, the stub balance stays at 40.
            Assert.Equal(40M, stubs.USConnect.Accounts[UC].available_balance);
        }

        [Fact]
        public void VeCardBarcode_IsBarcodePayment_ThenDetailsAndPurchaseAgainstVeCash()
        {
            Assert.Equal((false, true), (service.IsBarcodePayment("123"), service.IsBarcodePayment(UC)));
            Assert.True(heartland.HasAccountManagement());
            // Checking a VE-prefixed barcode also changes the client's state: HasAccountManagement
            // is true before the call and false after it.
            Assert.True(service.IsBarcodePayment(VE));
            Assert.False(heartland.HasAccountManagement());

            var details = Run(new TransactionData { TransactionType = TransactionType.StoredValueAccountDetails, Barcode = VE });
            // VE details come from stubs.VeCash with a balance of 20. A 12 purchase leaves 8 and
            // copies the barcode to BadgeNum, and a later 20 purchase exceeds 8, fails and leaves
            // the stub account at 8.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 20M), (details.Status, details.StoredValueInfo.Balance));
            var purchase = Run(Purchase(12M, VE));
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 8M, VE), (purchase.Status, purchase.StoredValueInfo.Balance, purchase.BadgeNum));
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(Purchase(20M, VE)).Status);
            Assert.Equal(8M, stubs.VeCash.Holders[0].Accounts[0].CurrentBalance);
        }

        [Fact]
        public void Tokens_RegisterAndUnregister()
        {
            // Registering reports UC back as the Token, and unregistering takes that token in
            // place of a barcode.
            var register = Run(new TransactionData { TransactionType = TransactionType.RegisterToken, Barcode = UC, StoredValueInfo = new AccountInfo() });
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, UC), (register.Status, register.Token));
            var unregister = Run(new TransactionData { TransactionType = TransactionType.UnregisterToken, Token = UC, StoredValueInfo = new AccountInfo() });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, unregister.Status);
        }

        [Fact]
        public void Portico_AuthBatchedAndClosed_Reversal_AccountVerify_TestCredentials()
        {
            var auth = Purchase(30M, card: VISA);
            // CreditAuth leaves an auth in OPENAUTH. BatchTransactions then settles each one,
            // turning the approved auth to SUCCESS and the declined one to FAILURE.
            heartland.CreditAuth(auth);
            var declinedAuth = Purchase(30M, card: MC);
            heartland.CreditAuth(declinedAuth);
            Assert.Equal(CreditHandlerTransactionStatus.OPENAUTH, auth.Status);
            heartland.BatchTransactions(new List<TransactionData> { auth, declinedAuth });
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, CreditHandlerTransactionStatus.FAILURE), (auth.Status, declinedAuth.Status));

            var sale = Run(Purchase(5M, card: VISA));
            var reversals = new List<string>();
            // The handler is attached after the sale, so only the reversal raises
            // TransactionReversed, and Single checks that exactly one event arrived.
            service.TransactionReversed += (s, e) => reversals.Add(e);
            var reversal = Purchase(5M, card: VISA);
            reversal.TransactionType = TransactionType.Reversal;
            reversal.TransactionId = sale.TransactionId2;
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, Run(reversal).Status);
            // The limit is 100 − 30 auth − 5 sale + 5 reversal = 70.
            Assert.Equal(70M, stubs.Portico.Cards[VISA].Limit);
            Assert.Contains("Success", reversals.Single());

            // Both closes return true, including the one made with no batch open. Each result is
            // saved as a BatchClose transaction: the first shows the 30 total, the second "No
            // current batch".
            Assert.True(heartland.BatchClose() && heartland.BatchClose());
            using (var db = Db())
            {
                var closes = db.Transactions.Where(x => x.TransactionType == "BatchClose").OrderBy(x => x.Id).Select(x => x.TransactionResult).ToList();
                Assert.Contains("<TotalAmt>30", closes[0]);
                Assert.Contains("No current batch", closes[1]);
            }

            // A zero-amount account verify succeeds even on MC, which declines sales. After the
            // password setting is saved as "wrong", the same call fails, so the client reads the
            // current configured password on each call.
            var verify = Purchase(0M, card: MC);
            heartland.CreditAccountVerify(verify);
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, verify.Status);
            heartland.TestCredentials();
            kiosk.Configuration.SaveToDB(SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD, "wrong");
            heartland.CreditAccountVerify(verify);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, verify.Status);
        }

        /// <summary>
        /// The card type is chosen from the number's leading digits: 6277220000000001 is read as a
        /// loyalty card and VISA as a credit card.
        /// </summary>
        [Theory]
        [InlineData("6277220000000001", CardType.LoyaltyCard)]
        [InlineData(VISA, CardType.CreditCard)]
        public void GetCardDataType_ByBin(string number, CardType expected)
        {
            var card = Card(number);
            service.GetCardDataType(card);
            Assert.Equal(expected, card.CardType);
        }
    }
}
