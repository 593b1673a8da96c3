/*
 * Drives CreditHandlerService end to end with xUnit, using either the VeCashCard client or a Demo
 * client that wraps it, against the HTTP endpoints of a StubServer. Each test must call Create
 * first: it starts the stubs, builds a TestKiosk whose settings point the cash card and Heartland
 * URIs at the stub base URL, plugs the client into the service and starts it. Run submits a
 * transaction and waits for its status to settle, while the account tests call client methods
 * directly. Each test checks both the returned TransactionData and the stub's holder and account
 * objects, which the stub changes in place. The Collection attribute puts these tests with the
 * others in the same xUnit collection, so they do not run in parallel with them.
 */
using System;
using System.Linq;
using System.Threading;
using DataModel;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Stubs;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The VeCashCard and Demo clients joined to CreditHandlerService as App joins them, against the VE Cash stand-in
    /// </summary>
    [Collection("CreditHandlerService")]
    public sealed class VeCashCardTests : IDisposable
    {
        /// <summary>
        /// Short aliases so the tuple assertions stay readable.
        /// </summary>
        private const CreditHandlerTransactionStatus SUCCESS = CreditHandlerTransactionStatus.SUCCESS, FAILURE = CreditHandlerTransactionStatus.FAILURE;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets fresh stubs with no
        /// holders or tokens left from another test.
        /// </summary>
        private readonly StubServer stubs = new StubServer();
        /// <summary>
        /// Set only by Create, and null before it runs, which is why Dispose uses null-conditional
        /// calls.
        /// </summary>
        private TestKiosk kiosk;
        private CreditHandlerService service;

        /// <summary>
        /// Builds and starts the whole chain for one test, and should be called at most once per
        /// instance because it starts the stubs and replaces the fields.
        /// </summary>
        private ICreditHandlerClient Create(bool demo)
        {
            stubs.Start();
            // The kiosk is configured with both tokens below, so accepting only one of them shows
            // which token the client under test actually sent.
            stubs.VeCash.WebTokens.Add(demo ? "demo-token" : "web-token");   // each client must send its own
            kiosk = new TestKiosk((SettingNames.CREDITHANDLER_CASHCARD_URI, stubs.BaseUrl + "/vecash"), (SettingNames.NAME, "kiosk-1"),
                (SettingNames.STOREDVALUECARD_WEBTOKEN, "web-token"), (SettingNames.DEMO_STOREDVALUECARD_WEBTOKEN, "demo-token"),
                (SettingNames.CREDITHANDLER_CASHCARD_PREFIX, "VE"), (SettingNames.CREDITHANDLER_HEARTLAND_URI, stubs.BaseUrl + "/portico"),
                (SettingNames.CREDITHANDLER_HEARTLAND_USERNAME, stubs.Portico.UserName), (SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD, stubs.Portico.Password));
            // The service takes the kiosk's devices, configuration and repository, so the
            // transactions it records can later be read back through kiosk.Repository.
            service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            // Heartland is handed to VeCashCard to carry the credit card leg of reloads paid by
            // card.
            var veCashCard = new VeCashCard(service, new Heartland(kiosk.Configuration, service), kiosk.Configuration);
            ICreditHandlerClient client = demo ? new Demo(service, kiosk.Configuration, veCashCard) : veCashCard;
            // The client must be set before Start so the running service has a handler for the
            // first submitted transaction.
            service.SetCreditHandlerClient(client);
            service.Start();
            return client;
        }

        /// <summary>
        /// Teardown runs in reverse order of setup: the service stops first, then the kiosk and the
        /// stub server it calls are disposed.
        /// </summary>
        public void Dispose()
        {
            // A NullReferenceException from Stop is swallowed so that the kiosk and stubs are
            // still disposed.
            try { service?.Stop(); } catch (NullReferenceException) { }
            Thread.Sleep(300);
            kiosk?.Dispose();
            stubs.Dispose();
        }

        /// <summary>
        /// Submission is asynchronous. The transaction's status is polled through
        /// TestKiosk.Eventually, and the test fails with "timed out" if the status never reaches
        /// SUCCESS or FAILURE. The same object is returned so callers can read the fields the
        /// service filled in.
        /// </summary>
        private TransactionData Run(TransactionData transaction)
        {
            service.SubmitTransaction(transaction);
            Assert.True(TestKiosk.Eventually(() => transaction.Status == SUCCESS || transaction.Status == FAILURE, 10), "timed out");
            return transaction;
        }

        private static TransactionData Inquiry(string barcode) => new TransactionData { TransactionType = TransactionType.BALANCEINQUIRY, Barcode = barcode };

        /// <summary>
        /// A single item priced at the full total, so the item sum always matches GrandTotal.
        /// </summary>
        private static TransactionData Purchase(string barcode, decimal total) => new TransactionData
        {
            TransactionType = TransactionType.PURCHASE,
            Barcode = barcode,
            Sale = new Sale { GrandTotal = total, SaleItems = { new SaleItem { ProductCode = "P1", Quantity = 1, Price = total } } }
        };

        private static TransactionData Reload(string barcode, TransactionMethod method, decimal amount, bool creditCard = false)
        {
            // The barcode is set both on the transaction and on StoredValueInfo.
            var reload = new TransactionData { TransactionType = TransactionType.RELOAD, TransactionMethod = method, Barcode = barcode, ReloadAmount = amount, StoredValueInfo = new AccountInfo { Barcode = barcode } };
            if (creditCard)
            {
                // Only a masked track is supplied for this credit card swipe.
                reload.CardSwipes.Add(new CardData { CardType = CardType.CREDIT, Track2Masked = ";4111111111111111=2512?" });
            }
            return reload;
        }

        /// <summary>
        /// Each call adds a new holder with fixed credentials that owns just this account. The
        /// account object is returned so tests can read CurrentBalance after the stub changes it.
        /// </summary>
        private VeCashAccounts.Account AddCard(string token, decimal balance)
        {
            var account = new VeCashAccounts.Account { Token = token, CurrentBalance = balance };
            stubs.VeCash.Holders.Add(new VeCashAccounts.Holder { Email = "kim@example.com", Password = "1111", Accounts = { account } });
            return account;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AccountCalls_RegisterAnUnknownCard_RefuseAnExistingHolder_AddItsCard_LogIn_UpdateAndRecoverThePin(bool demo)
        {
            // With dynamic, members are bound at runtime, so each account method called below must
            // exist on whichever client type Create returned.
            dynamic client = Create(demo);
            Assert.True(service.IsBarcodePayment("VE1001"));   // the card is scanned
            var transaction = Run(Inquiry("VE1001"));
            // An inquiry on an unregistered card fails, and the result is marked Register with the
            // barcode as AccountId, which signals that the card needs a holder.
            Assert.Equal((FAILURE, StoredValueTransactionType.Register, "VE1001"), (transaction.Status, transaction.StoredValueInfo.StoredValueTransactionType, transaction.StoredValueInfo.AccountId));

            transaction.StoredValueInfo = new AccountInfo { FirstName = "Ann", LastName = "Lee", Email = "ann@example.com", PhoneNumber = "5550101", PinNumber = "1234", isEmailChecked = true };
            client.StoredValueVECardCreateAccount(transaction);
            var holder = stubs.VeCash.Holders.Single(x => x.Email == "ann@example.com");
            Assert.Equal((SUCCESS, holder.Id, "VE1001", "1234"), (transaction.Status, transaction.StoredValueInfo.AccountHolderId, transaction.Token, holder.Password));
            Assert.DoesNotContain("1234", kiosk.Repository.GetReloadTransaction(transaction.Id).TransactionData);   // the PIN goes to the server, not into the kiosk's records

            // a second card registered with the same email: the holder exists, so the card is added after a log in with the PIN
            var second = new TransactionData { Barcode = "VE1002", StoredValueInfo = new AccountInfo { Email = "ann@example.com", PhoneNumber = "5550199", PinNumber = "1234" } };
            client.StoredValueVECardCreateAccount(second);
            // The email is already taken, so creating the account is refused as Invalid and the
            // message names the existing address.
            Assert.Equal((FAILURE, StoredValueTransactionType.Invalid), (second.Status, second.StoredValueInfo.StoredValueTransactionType));
            Assert.Contains("ann@example.com", (string)client.ResultMessage);
            // With this flag set, the search logs in with the email and PIN and attaches the
            // pending card to that holder.
            client.isAddingNewCard = true;
            client.StoredValueSearchAccount(second);
            Assert.Equal((SUCCESS, "VE1002"), (second.Status, second.Token));
            Assert.Equal(new[] { "VE1001", "VE1002" }, holder.Accounts.Select(x => x.Token));

            // The refusals are reported through ResultMessage: a wrong PIN for a known phone gives
            // "403", and an unknown email gives "404".
            foreach (var (entry, pin, result) in new[] { ("5550101", "0000", "403"), ("nobody@example.com", "1234", "404") })
            {
                var refused = new TransactionData { StoredValueInfo = new AccountInfo { SearchEntry = entry, PinNumber = pin } };
                client.StoredValueSearchAccount(refused);
                Assert.Equal((FAILURE, result), (refused.Status, (string)client.ResultMessage));
            }
            var login = new TransactionData { StoredValueInfo = new AccountInfo { SearchEntry = "5550101", PinNumber = "1234", StoredValueTransactionType = StoredValueTransactionType.LoginWithCheckout } };
            client.StoredValueSearchAccount(login);
            Assert.Equal((SUCCESS, holder.Id, StoredValueTransactionType.LoginWithCheckout), (login.Status, login.StoredValueInfo.AccountHolderId, login.StoredValueInfo.StoredValueTransactionType));

            login.StoredValueInfo.LastName = "Smith";
            client.StoredValueVECardUpdateInfo(login);
            Assert.Equal((SUCCESS, "Smith"), (login.Status, holder.LastName));
            // The update request sent to the server leaves the PIN out.
            Assert.DoesNotContain("1234", login.TransactionRequest);
            // The details call checks the PIN, so the right one succeeds and a wrong one fails.
            foreach (var (pin, status) in new[] { ("1234", SUCCESS), ("9999", FAILURE) })
            {
                login.StoredValueInfo.PinNumber = pin;
                client.StoredValueVECardAccountInfoDetails(login);
                Assert.Equal(status, login.Status);
            }
            // PIN recovery succeeds only for an email that belongs to a holder.
            foreach (var (entry, status) in new[] { ("ann@example.com", SUCCESS), ("nobody@example.com", FAILURE) })
            {
                login.StoredValueInfo.SearchEntry = entry;
                client.StoredValuePinRecover(login);
                Assert.Equal(status, login.Status);
            }

            // The second card is now attached, so an inquiry on it succeeds and returns the holder
            // with the updated last name.
            var known = Run(Inquiry("VE1002"));
            Assert.Equal((SUCCESS, holder.Id, "Smith"), (known.Status, known.StoredValueInfo.AccountHolderId, known.StoredValueInfo.LastName));
        }

        [Fact]
        public void VeCashCard_PurchasesAndReloadsAVeCard_FlagsShortFundsAnUnknownCardAndARefusedToken()
        {
            // The cast exposes members used below that are not on ICreditHandlerClient:
            // HasAccountManagement, webToken and is400Error.
            var client = (VeCashCard)Create(false);
            var account = AddCard("VE2001", 10M);
            Assert.True(service.IsBarcodePayment("VE2001") && client.HasAccountManagement());
            Assert.True(service.IsBarcodePayment("12345678901234") && !client.HasAccountManagement());   // USConnect
            Assert.False(service.IsBarcodePayment("1234"));

            var purchase = Run(Purchase("VE2001", 4M));
            // The purchase takes 10 − 4 = 6 off the card, and both the returned balance and the
            // stub account show 6.
            Assert.Equal((SUCCESS, 6M, 6M, "kim@example.com"), (purchase.Status, purchase.StoredValueInfo.Balance, account.CurrentBalance, purchase.StoredValueInfo.Email));
            // A purchase of 7 is more than the 6 left, so it fails with InsufficientFunds set.
            var tooDear = Run(Purchase("VE2001", 7M));
            Assert.True(tooDear.Status == FAILURE && tooDear.InsufficientFunds);
            var unknown = Run(Purchase("VE9999", 1M));
            Assert.True(unknown.Status == FAILURE && unknown.IsNotRegistered);
            Assert.Equal(SUCCESS, Run(Purchase(null, 0M)).Status);   // a card sale of nothing asks no one

            // A cash reload adds 5 to the card: 6 + 5 = 11.
            Assert.Equal((SUCCESS, 11M), (Run(Reload("VE2001", TransactionMethod.Cash, 5M)).Status, account.CurrentBalance));
            var byCard = Reload("VE2001", TransactionMethod.Card, 3M);   // the card sale through Heartland first
            byCard.CardSwipes.Add(new CardData { CardType = CardType.Contactless, Track2 = ";4012002000060016=2512101?", Track2Masked = ";401200******0016=2512?" });
            // The card sale and the reload both succeed, bringing the balance to 11 + 3 = 14. The
            // card sale is kept as a separate ReloadTransaction with an Id of its own.
            Assert.Equal((SUCCESS, SUCCESS, 14M), (Run(byCard).Status, byCard.ReloadTransaction.Status, account.CurrentBalance));
            Assert.NotEqual(byCard.Id, byCard.ReloadTransactionId);

            // The stub rejects any token it was not given, and that rejection shows up as
            // is400Error.
            client.webToken = "expired";
            Assert.True(Run(Inquiry("VE2001")).Status == FAILURE && client.is400Error);
        }

        [Fact]
        public void Demo_KeepsItsOwnStoredValue_AndPaysAndReloadsVeCardsWithTheDemoToken()
        {
            Create(true);
            // The Demo client recognises this demo card number as a barcode payment and rejects
            // the other.
            Assert.True(service.IsBarcodePayment("21200012345678"));
            Assert.False(service.IsBarcodePayment("99900012345678"));

            const string card = "21200012345678";
            var register = Run(new TransactionData { TransactionType = TransactionType.REGISTERTOKEN, TransactionMethod = TransactionMethod.MANUALENTRY, Barcode = card });
            // Registering a demo card returns the barcode itself as its Token.
            Assert.Equal((SUCCESS, card), (register.Status, register.Token));
            var details = Run(Inquiry(card));
            Assert.Equal((SUCCESS, 0M), (details.Status, details.StoredValueInfo.Balance));
            var promotion = Run(new TransactionData { TransactionType = TransactionType.PROMOTIONCODE, Barcode = card, PromoCode = "vekiosk" });
            // The code "vekiosk" credits 0.87 and reports it as a string in
            // Attributes["Redeemed_Credit"], while any other code fails.
            Assert.Equal((SUCCESS, 0.87M, "0.87"), (promotion.Status, promotion.StoredValueInfo.Balance, promotion.StoredValueInfo.Attributes["Redeemed_Credit"]));
            Assert.Equal(FAILURE, Run(new TransactionData { TransactionType = TransactionType.PROMOTIONCODE, Barcode = card, PromoCode = "OTHER" }).Status);
            Assert.Equal(FAILURE, Run(Reload(card, TransactionMethod.SWIPE, 5M)).Status);   // no credit card to pay with: no reload
            // This reload adds 5 to the 0.87, giving 5.87.
            Assert.Equal(SUCCESS, Run(Reload(card, TransactionMethod.SWIPE, 5M, true)).Status);
            var purchase = Purchase(null, 2M);
            purchase.Token = register.Token;
            // A purchase by Token instead of barcode takes 2 off, so 5.87 − 2 = 3.87.
            Assert.Equal((SUCCESS, 3.87M), (Run(purchase).Status, purchase.StoredValueInfo.Balance));
            var byBarcode = Run(Purchase(card, 1M));   // a demo card scanned while a VE prefix is set
            // Paying by barcode takes 1 more, so 3.87 − 1 = 2.87.
            Assert.Equal((SUCCESS, 2.87M), (byBarcode.Status, byBarcode.StoredValueInfo.Balance));
            var tooDear = Purchase(null, 10M);
            tooDear.Token = register.Token;
            // 10 is more than 2.87, so the purchase fails as insufficient funds.
            Assert.True(Run(tooDear).Status == FAILURE && tooDear.InsufficientFunds);

            // VE cards still go through the wrapped VeCashCard, and the change shows in the stub
            // account.
            var account = AddCard("VE3001", 10M);
            Assert.True(service.IsBarcodePayment("VE3001"));
            var veDetails = Run(Inquiry("VE3001"));
            Assert.Equal((SUCCESS, account.Id, 10M), (veDetails.Status, veDetails.StoredValueInfo.AccountId, veDetails.StoredValueInfo.Balance));
            // 10 − 4 = 6 after the purchase, then 6 + 5 = 11 after the merchant cash reload, then
            // 11 + 2 = 13 after the card reload.
            Assert.Equal((SUCCESS, 6M), (Run(Purchase("VE3001", 4M)).Status, account.CurrentBalance));
            Assert.Equal((SUCCESS, 11M), (Run(Reload("VE3001", TransactionMethod.MERCHCASH, 5M)).Status, account.CurrentBalance));
            var byCard = Run(Reload("VE3001", TransactionMethod.SWIPE, 2M, true));
            Assert.Equal((SUCCESS, 13M), (byCard.Status, account.CurrentBalance));
            var leg = kiosk.Repository.GetReloadTransaction(byCard.ReloadTransactionId);   // the card leg's row, named by the Reload row
            // The pending reload row may appear after the transaction settles, so the test polls
            // for it. Its PaymentTransactionId must match the TransactionId of the card leg.
            Assert.True(TestKiosk.Eventually(() => kiosk.Repository.GetPendingReloads().Any(x => x.TransactionId == byCard.TransactionId)));
            Assert.Equal(("SUCCESS", leg.TransactionId), (leg.Status, kiosk.Repository.GetPendingReloads().Single(x => x.TransactionId == byCard.TransactionId).PaymentTransactionId));
            Assert.NotEmpty(leg.TransactionId);
            var noCard = Run(Reload("VE3001", TransactionMethod.SWIPE, 2M));   // no credit card, so no card leg
            // The reload fails and the balance stays at 13.
            Assert.Equal((FAILURE, 13M), (noCard.Status, account.CurrentBalance));
        }
    }
}
