/*
 * Runs the USAT and MoreHeartland clients inside CreditHandlerService against the endpoints that
 * Stubs.StubServer serves, one fresh server per test. Create writes settings that point both
 * terminals at that server, builds the service with the named client, starts it and waits for both
 * check-ins. Swipe builds a CardData and lets the service type it, Sale builds a purchase, and Run
 * submits a transaction and polls the repository until it is final. Assertions compare the updated
 * transaction objects with the card records on the server, where balances are held in hundredths
 * (21M shows as 2100). Dispose stops the service, waits, then disposes the server and the kiosk,
 * which stay null until Create has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DataModel;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The USAT and MoreHeartland clients in CreditHandlerService, against the ePort Connect stand-in (and Portico for
    /// MoreHeartland's credit cards)
    /// </summary>
    [Collection("CreditHandlerService")]
    public sealed class USATTests : IDisposable
    {
        /// <summary>
        /// MORE and LOW are typed StoredValue and VISA CreditCard; LOW's account can't cover a 2M
        /// sale.
        /// </summary>
        private const string MORE = "6396210000000017", LOW = "6396000000000025", VISA = "4012002000060016";
        /// <summary>
        /// Made once and shared by every test as the token setting of both terminals.
        /// </summary>
        private static readonly string certificate = MakeCertificate();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts from the server's initial
        /// balances, such as 25 on the MORE account.
        /// </summary>
        private readonly Stubs.StubServer stubs = new Stubs.StubServer();
        private TestKiosk kiosk;
        private CreditHandlerService service;
        private ICreditHandlerClient client;

        public USATTests()
        {
            stubs.Start();
        }

        public void Dispose()
        {
            service?.Stop();
            Thread.Sleep(300);
            stubs.Dispose();
            kiosk?.Dispose();
        }

        private static string MakeCertificate()
        {
            // A 2048-bit RSA key signs a certificate for itself, valid from now for one day; only
            // its PEM text is kept, and the key and certificate are disposed after export.
            using (var key = RSA.Create(2048))
            using (var cert = new CertificateRequest("CN=kiosk-usat-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
                return cert.ExportCertificatePem();
        }

        /// <summary>
        /// The kiosk with the Ingenico reader and the named client, started once both terminals have checked in
        /// </summary>
        private void Create(string name, params (SettingNames, string)[] settings)
        {
            var eport = stubs.BaseUrl + "/eportconnect";
            // Defaults that the caller overrides are dropped before the caller's settings are
            // appended, because TestKiosk's ToDictionary throws on a duplicate name. Passwords are
            // read from the server's user records so that logins succeed.
            kiosk = new TestKiosk(new[]
            {
                (SettingNames.DEVICES_ATTACHED, "IngenicoUC285"), (SettingNames.CREDITHANDLER_USAT_STOREDVALUENAME, "MORE"),
                (SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_URI, eport), (SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME, "kiosk-swipe"),
                (SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD, stubs.EPortConnect.Users["kiosk-swipe"].Password),
                (SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_TOKEN, certificate), (SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER, "1234567890"),
                (SettingNames.CREDITHANDLER_USAT_ECOMMERCE_URI, eport), (SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME, "kiosk-ecommerce"),
                (SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD, stubs.EPortConnect.Users["kiosk-ecommerce"].Password),
                (SettingNames.CREDITHANDLER_USAT_ECOMMERCE_TOKEN, certificate), (SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER, "ECOMM-1"),
                (SettingNames.CREDITHANDLER_HEARTLAND_URI, stubs.BaseUrl + "/portico"), (SettingNames.CREDITHANDLER_HEARTLAND_USERNAME, stubs.Portico.UserName),
                (SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD, stubs.Portico.Password)
            }.Where(x => !settings.Any(s => s.Item1 == x.Item1)).Concat(settings).ToArray());
            service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            var reader = kiosk.Devices.GetDevice<IMagneticStripeReader>();
            // Any name but "USAT" builds MoreHeartland, which takes a Heartland client for credit
            // cards.
            client = name == "USAT" ? new USAT(reader, service, kiosk.Configuration) : new MoreHeartland(reader, service, kiosk.Configuration, new Heartland(kiosk.Configuration, service));
            service.SetCreditHandlerClient(client);
            service.Start();
            // Start must be followed by two check-ins, one from the card reader's terminal and one
            // from the e-commerce terminal, before transactions are sent.
            Assert.True(TestKiosk.Eventually(() => stubs.EPortConnect.CheckIns.Count >= 2), "no check-in");
        }

        private CardData Swipe(string number)
        {
            // The mask keeps the first six digits and everything from index 12 on, e.g. MORE
            // becomes ";639621******0017=2512?"; a number shorter than 12 digits makes Substring
            // throw.
            var card = new CardData { Track2 = $";{number}=2512101?", Track2Masked = $";{number.Substring(0, 6)}******{number.Substring(12)}=2512?" };
            // Sets card.CardType, which the tests read back.
            service.GetCardDataType(card);
            return card;
        }

        private static TransactionData Sale(decimal total, params CardData[] cards) => new TransactionData
        {
            TransactionType = TransactionType.PURCHASE,
            TransactionMethod = TransactionMethod.CardSwipe,
            CardSwipes = cards.ToList(),
            Sale = new Sale { GrandTotal = total, SaleItems = { new SaleItem { ProductCode = "P1", Quantity = 1, Price = total } } }
        };

        /// <summary>
        /// Submits the transaction and waits until it is saved final, the client's last step
        /// </summary>
        private TransactionData Run(TransactionData transaction)
        {
            // The client writes its results onto this same object, so callers read Status and
            // balances from it; the repository read only serves to wait for the final status.
            service.SubmitTransaction(transaction);
            // Gives up to 15 seconds, as each transaction goes through the server over HTTP.
            Assert.True(TestKiosk.Eventually(() => kiosk.Repository.GetReloadTransaction(transaction.Id).Status is "SUCCESS" or "FAILURE", 15), "timed out");
            return transaction;
        }

        /// <summary>
        /// A balance inquiry by swipe or by token; with no card the swipe list is empty.
        /// </summary>
        private TransactionData AccountInfo(TransactionMethod method, CardData card = null, string token = null) =>
            Run(new TransactionData { TransactionType = TransactionType.BALANCEINQUIRY, TransactionMethod = method, CardSwipes = card == null ? new List<CardData>() : new List<CardData> { card }, Token = token });

        [Theory]
        [InlineData("USAT")]
        [InlineData("MoreHeartland")]
        public void StartUp_KeepsTheReadersSerialNumber_AndSavesARotatedPassword(string name)
        {
            var old = stubs.EPortConnect.Users["kiosk-swipe"].Password;
            // Makes the server demand a new password at the next login.
            stubs.EPortConnect.Users["kiosk-swipe"].PasswordDue = true;
            // The configured serial number "OLD-1" must be replaced by the reader's own serial
            // number.
            Create(name, (SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER, "OLD-1"));

            Assert.True(TestKiosk.Eventually(() => kiosk.Configuration.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD) != old));
            Assert.Equal(stubs.EPortConnect.Users["kiosk-swipe"].Password, kiosk.Configuration.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD));
            Assert.Equal("1234567890", kiosk.Configuration.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER));
            // The swipe terminal checks in under an id built from the reader's serial number, the
            // e-commerce terminal under its configured serial.
            Assert.Equal(new[] { "K3IG1234567890", "ECOMM-1" }, stubs.EPortConnect.CheckIns);
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, AccountInfo(TransactionMethod.CardSwipe, Swipe(MORE)).Status);   // with the new password
        }

        [Theory]
        [InlineData("USAT")]
        [InlineData("MoreHeartland")]
        public void AccountInfoBySwipe_CardTypedByBin_BalanceAndIds(string name)
        {
            Create(name);
            Assert.Equal((CardType.StoredValue, CardType.StoredValue, CardType.CreditCard), (Swipe(MORE).CardType, Swipe(LOW).CardType, Swipe(VISA).CardType));

            var info = AccountInfo(TransactionMethod.CardSwipe, Swipe(MORE));
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "1001", 25M, "5001", "30301"),
                (info.Status, info.StoredValueInfo.AccountId, info.StoredValueInfo.Balance, info.StoredValueInfo.Attributes["consumerId"], info.StoredValueInfo.Attributes["billingPostalCode"]));
            // A number that the server has no card for fails.
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, AccountInfo(TransactionMethod.CardSwipe, Swipe("6396219999999999")).Status);
        }

        [Theory]
        [InlineData("USAT")]
        [InlineData("MoreHeartland")]
        public void Sales_MoreCardBalance_RetryWithNewTransactionId_InsufficientFunds_CreditCard(string name)
        {
            Create(name);
            // 25 − 4 = 21 left on the account, held as 2100 on the server.
            var sale = Run(Sale(4M, Swipe(MORE)));
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 21M), (sale.Status, sale.StoredValueInfo.Balance));
            Assert.Equal(2100, stubs.EPortConnect.Cards[MORE].Balance);

            // a transaction id the terminal used before is refused with a new one, which the client retries with
            var again = Sale(1M, Swipe(MORE));
            again.TransactionId = sale.TransactionId;
            Run(again);
            // The refused id is replaced by the old id plus one, and the retried sale takes the
            // balance from 21 to 20.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, (long.Parse(sale.TransactionId) + 1).ToString(), 20M), (again.Status, again.TransactionId, again.StoredValueInfo.Balance));

            var tooDear = Run(Sale(2M, Swipe(LOW)));
            Assert.True(tooDear.Status == CreditHandlerTransactionStatus.FAILURE && tooDear.InsufficientFunds);

            var credit = Run(Sale(12.5M, Swipe(VISA)));
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, credit.Status);
            // USAT charges the card through EPortConnect (10000 − 1250 = 8750, Portico untouched);
            // MoreHeartland charges it through Portico (100 − 12.5 = 87.5, EPortConnect
            // untouched).
            Assert.Equal(name == "USAT" ? (8750L, 100M) : (10000L, 87.5M), (stubs.EPortConnect.Cards[VISA].Balance, stubs.Portico.Cards[VISA].Limit));
        }

        [Theory]
        [InlineData("USAT")]
        [InlineData("MoreHeartland")]
        public void Reload_ByCreditCard_ADeclinedCardLeavesTheNextSaleChargedOnce_AndByCashRecoveringTheAccountFromTheSwipe(string name)
        {
            Create(name);
            // Reloads account 1001 with the VISA card as payment and the MORE card as the target.
            TransactionData ByCard(decimal amount) => new TransactionData
            {
                TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CardSwipe, ReloadAmount = amount, CardSwipes = { Swipe(VISA), Swipe(MORE) },
                StoredValueInfo = new AccountInfo { AccountId = "1001", Attributes = new Dictionary<string, string> { ["consumerId"] = "5001" } }
            };
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(ByCard(500M)).Status);
            var credit = Run(Sale(2.25M, Swipe(VISA)));
            // The declined reload leaves nothing behind, so this sale takes a single attempt.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 1), (credit.Status, credit.NumberOfAttempts));

            var byCard = Run(ByCard(10M));
            // 25 + 10 = 35, and the request sends 3500 as the new balance.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 35M), (byCard.Status, byCard.StoredValueInfo.Balance));
            Assert.Contains("<replenishBalanceAmount>3500</replenishBalanceAmount>", byCard.TransactionResult);
            // Both charges go the same way as a sale: 10000 − 1000 − 225 = 8775 for USAT, and 100
            // − 10 − 2.25 = 87.75 on Portico for MoreHeartland.
            Assert.Equal(name == "USAT" ? (8775L, 100M) : (10000L, 87.75M), (stubs.EPortConnect.Cards[VISA].Balance, stubs.Portico.Cards[VISA].Limit));

            // A cash reload with no account id; the client must find account 1001 from the swipe.
            var byCash = Run(new TransactionData
            {
                TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.Cash, ReloadAmount = 5M, CardSwipes = { Swipe(MORE) },
                StoredValueInfo = new AccountInfo { Attributes = new Dictionary<string, string>() }
            });
            // 35 + 5 = 40.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "1001", 40M), (byCash.Status, byCash.StoredValueInfo.AccountId, byCash.StoredValueInfo.Balance));
            Assert.Equal(4000, stubs.EPortConnect.Cards[MORE].Balance);
        }

        [Theory]
        [InlineData("USAT")]
        [InlineData("MoreHeartland")]
        public void Batch_SettlesAChargedTransactionOnce(string name)
        {
            Create(name);
            var sale = Run(Sale(3M, Swipe(MORE)));
            // Has no card and an id "42" that was never charged, so settling it fails.
            var unknown = Sale(3M);
            unknown.TransactionId = "42";
            client.BatchTransactions(new List<TransactionData> { sale, unknown });
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, CreditHandlerTransactionStatus.FAILURE), (sale.Status, unknown.Status));
            // A second batch of the same sale fails, so each charge is settled only once.
            client.BatchTransactions(new List<TransactionData> { sale });
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, sale.Status);

            // a transaction id that is no number: charged and settled under the current timestamp, as the log says
            var before = DateTimeOffset.Now.ToUnixTimeSeconds();
            var named = Sale(1M, Swipe(MORE));
            named.TransactionId = "SALE-1";
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, Run(named).Status);
            // The non-numeric id is replaced by a Unix timestamp in seconds, no earlier than the
            // time taken before the sale.
            Assert.True(long.TryParse(named.TransactionId, out var tranId) && tranId >= before, named.TransactionId);
            client.BatchTransactions(new List<TransactionData> { named });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, named.Status);
        }

        [Theory]
        [InlineData("USAT")]
        [InlineData("MoreHeartland")]
        public void Token_Register_AccountInfoAndSaleByToken_Unregister(string name)
        {
            Create(name);
            var more = Swipe(MORE);
            var info = AccountInfo(TransactionMethod.CardSwipe, more);
            // Registration uses the account info just read by swipe.
            var register = Run(new TransactionData { TransactionType = TransactionType.REGISTERTOKEN, CardSwipes = { more }, StoredValueInfo = info.StoredValueInfo });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, register.Status);
            // The token held by the transaction must decode to account 1001 and to the one token
            // that the server stored for the card.
            var token = register.Token.ToUSATCardToken();
            Assert.Equal(("1001", stubs.EPortConnect.Cards[MORE].Tokens.Single()), (token.CardId, token.Token));

            var byToken = AccountInfo(TransactionMethod.TOKEN, token: register.Token);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 25M), (byToken.Status, byToken.StoredValueInfo.Balance));
            var sale = Sale(5M);
            (sale.TransactionMethod, sale.Token) = (TransactionMethod.TOKEN, register.Token);
            // A sale by token takes the balance from 25 to 20.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 20M), (Run(sale).Status, sale.StoredValueInfo.Balance));

            var unregister = Run(new TransactionData { TransactionType = TransactionType.UNREGISTERTOKEN, Token = register.Token, StoredValueInfo = new AccountInfo() });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, unregister.Status);
            Assert.Empty(stubs.EPortConnect.Cards[MORE].Tokens);
            // After unregistering, the server holds no token for the card and an inquiry by the
            // old token fails.
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, AccountInfo(TransactionMethod.TOKEN, token: register.Token).Status);
        }
    }
}
