/*
 * Tests the session's stored value activity on a running CreditHandlerService whose client is a
 * `VeCashCard` backed by a `Heartland` client. Every call is answered by a stub HTTP server that
 * accepts the kiosk's web token and already has a holder with an account. The constructor starts
 * the stub and the service, builds the same container the app uses, takes the stored value
 * activity from the session and routes its four events into a blocking queue. Each call under test
 * goes through Raised, which waits for exactly one event, so outcomes raised on other threads are
 * checked on the test thread. The stub's Holders and Accounts are read directly to see what the
 * server stored.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Session;
using Service.ShoppingCart;
using Stubs;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The session's stored value activity as App joins it, on CreditHandlerService with the VeCashCard client against the VE Cash stand-in
    /// </summary>
    [Collection("CreditHandlerService")]
    public sealed class StoredValueActivityTests : IDisposable
    {
        private readonly StubServer stubs = new StubServer();
        private readonly TestKiosk kiosk;
        private readonly CreditHandlerService service;
        private readonly VeCashCard client;
        private readonly ServiceProvider services;
        private readonly IStoredValueActivity activity;
        /// <summary>
        /// Filled by the activity's event handlers, which may run on other threads; the
        /// BlockingCollection lets Raised wait on them with a timeout.
        /// </summary>
        private readonly BlockingCollection<(string, TransactionData)> raised = new BlockingCollection<(string, TransactionData)>();

        public StoredValueActivityTests()
        {
            stubs.Start();
            // The stub accepts the same web token that the kiosk setting sends.
            stubs.VeCash.WebTokens.Add("web-token");
            kiosk = new TestKiosk((SettingNames.CREDITHANDLER_CASHCARD_URI, stubs.BaseUrl + "/vecash"), (SettingNames.NAME, "kiosk-1"),
                (SettingNames.STOREDVALUECARD_WEBTOKEN, "web-token"), (SettingNames.CREDITHANDLER_CASHCARD_PREFIX, "VE"));
            service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            client = new VeCashCard(service, new Heartland(kiosk.Configuration, service), kiosk.Configuration);
            service.SetCreditHandlerClient(client);
            service.Start();

            var collection = new ServiceCollection();
            collection.AddSingleton<ICreditHandlerService>(service);
            collection.AddSingleton<DataModel.Repositories.IEquipmentRepository>(kiosk.Repository);
            collection.AddSingleton<IShoppingCartService, ShoppingCartService>();
            collection.AddSingleton<ISessionService, SessionService>();
            collection.AddTransient<IStoredValueActivity, StoredValueActivity>();
            collection.AddTransient<IShoppingActivity, ShoppingActivity>();
            collection.AddTransient<ICheckoutActivity, CheckoutActivity>();
            services = collection.BuildServiceProvider();
            // Held for the whole test, so the handlers below stay attached to this one instance.
            activity = services.GetRequiredService<ISessionService>().GetActivity<IStoredValueActivity>(true);
            activity.GetInfoSuccess += (s, e) => raised.Add((nameof(activity.GetInfoSuccess), e));
            activity.GetInfoFailure += (s, e) => raised.Add((nameof(activity.GetInfoFailure), e));
            activity.RegistrationSuccess += (s, e) => raised.Add((nameof(activity.RegistrationSuccess), e));
            activity.RegistrationFailure += (s, e) => raised.Add((nameof(activity.RegistrationFailure), e));
        }

        public void Dispose()
        {
            // A NullReferenceException from Stop is caught so that the rest of the disposal still
            // runs.
            try { service.Stop(); } catch (NullReferenceException) { }
            // Leaves time for the service's remaining work to end before the container, kiosk and
            // stub server are disposed.
            Thread.Sleep(300);
            services.Dispose();
            kiosk.Dispose();
            stubs.Dispose();
        }

        /// <summary>
        /// The one event the call raises, with its transaction
        /// </summary>
        private (string name, TransactionData e) Raised(Action call)
        {
            call();
            // Waits up to 10 s for the first event, then up to 200 ms more to make sure no second
            // event follows; an extra event left in the queue would otherwise be taken by the next
            // call.
            Assert.True(raised.TryTake(out var outcome, 10000), "no event");
            Assert.False(raised.TryTake(out _, 200), "a second event");
            return outcome;
        }

        /// <summary>
        /// Builds the search entry for a login; the type defaults to Login.
        /// </summary>
        private static AccountInfo Login(string entry, string pin, StoredValueTransactionType type = StoredValueTransactionType.Login) =>
            new AccountInfo { SearchEntry = entry, PinNumber = pin, StoredValueTransactionType = type };

        [Fact]
        public void Register_OpensTheCardsAccount_AnExistingHolderIsRefusedAsInvalid_AndItsPinAddsTheNewCard()
        {
            // a freshly started kiosk: no transaction has gone through the client before
            var (name, e) = Raised(() => activity.Register(new AccountInfo { Barcode = "VE1001", FirstName = "Ann", LastName = "Lee", Email = "ann@example.com", PhoneNumber = "5550101", PinNumber = "4321", StoredValueTransactionType = StoredValueTransactionType.Register }, true));
            // The stub now holds one new holder with the registered email, and its id and password
            // must match what the event carries.
            var holder = stubs.VeCash.Holders.Single(x => x.Email == "ann@example.com");
            Assert.Equal(("RegistrationSuccess", StoredValueTransactionType.Register, holder.Id, "4321"), (name, e.StoredValueInfo.StoredValueTransactionType, e.StoredValueInfo.AccountHolderId, holder.Password));
            // The new holder's only account token is the registered barcode.
            Assert.Equal(new[] { "VE1001" }, holder.Accounts.Select(x => x.Token));

            (name, e) = Raised(() => activity.Register(new AccountInfo { Barcode = "VE1002", Email = "ann@example.com", PinNumber = "1111", StoredValueTransactionType = StoredValueTransactionType.Register }, true));
            // A second card registered under an email that already has a holder comes back as
            // RegistrationFailure with the type changed to Invalid, not as an HTTP 400, and no
            // second holder is created.
            Assert.Equal(("RegistrationFailure", StoredValueTransactionType.Invalid, "VE1002"), (name, e.StoredValueInfo.StoredValueTransactionType, e.Barcode));
            Assert.False(client.is400Error);
            Assert.Single(stubs.VeCash.Holders, x => x.Email == "ann@example.com");

            // the existing-account screen: the holder's PIN adds the new card to that account, a wrong one comes back as a log in's
            foreach (var (pin, outcome, result) in new[] { ("1111", "RegistrationFailure", "403"), ("4321", "GetInfoSuccess", "") })
            {
                // Both rounds change the PIN on the StoredValueInfo the refused registration
                // returned, so the add-card request reuses that account info with barcode VE1002.
                e.StoredValueInfo.PinNumber = pin;
                var addCard = new TransactionData { StoredValueInfo = e.StoredValueInfo, Barcode = e.Barcode };
                // A wrong PIN gives RegistrationFailure with result message 403; the right one
                // gives GetInfoSuccess with an empty message.
                Assert.Equal((outcome, result), (Raised(() => activity.AddNewCard(addCard)).name, client.ResultMessage));
            }
            // After the right PIN, the holder owns both cards.
            Assert.Equal(new[] { "VE1001", "VE1002" }, holder.Accounts.Select(x => x.Token).OrderBy(x => x));
        }

        [Fact]
        public void AccountSearch_LogsInByEmailOrPhoneWithThePin_WrongPinAndUnknownAccountFailWith403And404()
        {
            foreach (var entry in new[] { "pat@example.com", "5550100" })
            {
                // Email and phone find the same account, whose card VE0000000001 holds 20, and the
                // result keeps the LoginWithCheckout type.
                var (name, e) = Raised(() => activity.AccountSearch(Login(entry, "1234", StoredValueTransactionType.LoginWithCheckout), true));
                Assert.Equal(("GetInfoSuccess", StoredValueTransactionType.LoginWithCheckout, "VE0000000001", 20M), (name, e.StoredValueInfo.StoredValueTransactionType, e.Barcode, e.StoredValueInfo.Balance));
            }
            foreach (var (entry, pin, result) in new[] { ("pat@example.com", "0000", "403"), ("nobody@example.com", "1234", "404") })
            {
                var (name, e) = Raised(() => activity.AccountSearch(Login(entry, pin), true));
                // Both failures are raised as RegistrationFailure; the client's ResultMessage
                // tells a wrong PIN (403) from an unknown account (404).
                Assert.Equal(("RegistrationFailure", StoredValueTransactionType.Login, result), (name, e.StoredValueInfo.StoredValueTransactionType, client.ResultMessage));
            }
        }

        [Fact]
        public void LogInToPay_ChargesTheAccountForTheCart_AndOverTheBalanceIsInsufficientFunds()
        {
            var session = services.GetRequiredService<ISessionService>();
            // Logs in once, and that same login transaction pays for both carts.
            var (_, login) = Raised(() => activity.AccountSearch(Login("pat@example.com", "1234", StoredValueTransactionType.LoginWithCheckout), true));
            var account = stubs.VeCash.Holders[0].Accounts[0];
            // Two of each price: 2 x 2.50 = 5 leaves 20 - 5 = 15; 2 x 20 = 40 is over 15, so that
            // round fails and the balance stays at 15.
            foreach (var (price, status, balance) in new[] { (2.50M, CreditHandlerTransactionStatus.SUCCESS, 15M), (20M, CreditHandlerTransactionStatus.FAILURE, 15M) })
            {
                // Resets so that each round starts from an empty cart and new shopping and
                // checkout activities.
                session.ResetActivities();
                session.GetActivity<IShoppingActivity>(true).AddItem(new DataModel.Product { Code = "A", Name = "Apple", Price = price }, 2);
                var purchase = session.GetActivity<ICheckoutActivity>(true).Checkout(login);
                Assert.True(TestKiosk.Eventually(() => purchase.Status == status, 10));
                // InsufficientFunds is set only on the failing round.
                Assert.Equal((balance, status == CreditHandlerTransactionStatus.FAILURE), (account.CurrentBalance, purchase.InsufficientFunds));
            }
        }

        [Fact]
        public void RecoverThePin_ThenUpdateTheLoggedInAccount_GetItsInfoAgain_OfflineMarksTheCall()
        {
            foreach (var (entry, outcome) in new[] { ("5550100", "GetInfoSuccess"), ("nobody@example.com", "GetInfoFailure") })
            {
                // Recovery by phone finds the account, while an unknown email raises
                // GetInfoFailure; both keep the RecoverPin type and the barcode.
                var (name, e) = Raised(() => activity.RecoverPin(new AccountInfo { SearchEntry = entry, Barcode = "VE0000000001", StoredValueTransactionType = StoredValueTransactionType.RecoverPin }));
                Assert.Equal((outcome, StoredValueTransactionType.RecoverPin, "VE0000000001"), (name, e.StoredValueInfo.StoredValueTransactionType, e.Barcode));
            }

            var (_, login) = Raised(() => activity.AccountSearch(Login("pat@example.com", "1234"), true));
            login.StoredValueInfo.LastName = "Smith";
            // The login's own account info, with its type switched to Update, is what UpdateInfo
            // sends.
            login.StoredValueInfo.StoredValueTransactionType = StoredValueTransactionType.Update;
            Assert.Equal("GetInfoSuccess", Raised(() => activity.UpdateInfo(login)).name);
            // The stub's holder now carries the new last name.
            Assert.Equal("Smith", stubs.VeCash.Holders[0].LastName);

            stubs.VeCash.Holders[0].Accounts[0].CurrentBalance = 7M;   // a purchase elsewhere, while the receipt screen waited
            // GetInfo reads the account again, so the balance changed on the stub shows in the
            // result along with the updated name.
            var (info, account) = Raised(() => activity.GetInfo(true));
            Assert.Equal(("GetInfoSuccess", 7M, "Smith"), (info, account.StoredValueInfo.Balance, account.StoredValueInfo.LastName));
            // The event's transaction is the activity's current Transaction, the very same object.
            Assert.Same(account, activity.Transaction);

            // SetOffline marks the activity's current transaction, the one GetInfo just set.
            activity.SetOffline();
            Assert.True(activity.Transaction.Offline);
        }
    }
}
