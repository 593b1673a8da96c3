/*
 * Builds the session, shopping cart and checkout services in a dependency injection container the
 * way the app wires them, over a TestKiosk with a sensor board and one temperature zone. The
 * services are tested through the activities the session hands out. The cart and session services
 * are singletons, so Session and Cart resolve the same instances within a test. Activities are
 * transient, but the session keeps the one it created until ResetActivities. Tests add products
 * through IShoppingActivity, check sale items and totals, check out through ICheckoutActivity and
 * read the saved transaction row; the last test checks the UI's language keys against
 * strings.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DataModel;
using DataModel.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Service.Language;
using Service.Session;
using Service.ShoppingCart;
using Service.TemperatureMonitor;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The session, shopping cart and language services as App joins them
    /// </summary>
    public sealed class SessionTests : IDisposable
    {
        /// <summary>
        /// Temperature zone 1 covers the Cooler area with a maximum of 41; the sensor board is the
        /// device the temperature test raises.
        /// </summary>
        private readonly TestKiosk kiosk = new TestKiosk((SettingNames.DEVICES_ATTACHED, "SensorBoard"), (SettingNames.TEMPMONITOR_1_AREAS, "Cooler"), (SettingNames.TEMPMONITOR_1_MAX, "41"));
        private readonly CreditHandlerService creditHandler;
        private readonly ServiceProvider services;

        /// <summary>
        /// A carries every price part (discount, fee, deposit and two tax rates) so that the
        /// sale-item and total arithmetic can be checked; B has only a price and no tax.
        /// </summary>
        private static readonly Product A = new Product { Code = "A", Name = "Apple", Price = 1.50M, Discount = 0.10M, Fee = 0.05M, Deposit = 0.05M, TaxRate1 = 0.07M, TaxID1 = "ST", TaxRate2 = 0.01M };
        private static readonly Product B = new Product { Code = "B", Name = "Bread", Price = 2M };

        public SessionTests()
        {
            // The credit handler is never started in this class, so checkout only records the
            // submitted transaction.
            creditHandler = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            var collection = new ServiceCollection();
            collection.AddSingleton<ICreditHandlerService>(creditHandler);
            collection.AddSingleton<IEquipmentRepository>(kiosk.Repository);
            collection.AddSingleton<IShoppingCartService, ShoppingCartService>();
            collection.AddSingleton<ISessionService, SessionService>();
            collection.AddTransient<IShoppingActivity, ShoppingActivity>();
            collection.AddTransient<ICheckoutActivity, CheckoutActivity>();
            services = collection.BuildServiceProvider();
        }

        public void Dispose()
        {
            services.Dispose();
            kiosk.Dispose();
        }

        private ISessionService Session => services.GetRequiredService<ISessionService>();
        private ShoppingCartService Cart => (ShoppingCartService)services.GetRequiredService<IShoppingCartService>();

        [Fact]
        public void AddingProducts_ChangesTheCart_SaleItemsHoldQuantitiesPricesAndTaxes_ProductNameNamesTheLast()
        {
            var changes = 0;
            // Counts collection-change notifications raised by the cart's list.
            Cart.ShoppingCart.CollectionChanged += (s, e) => changes++;
            var shopping = Session.GetActivity<IShoppingActivity>(true);

            shopping.AddItem(A, null);
            shopping.AddItem(B, 2);
            Assert.Equal("Bread", Cart.ProductName);
            // Adding A again with a null quantity raises A's quantity to 2 instead of adding a
            // row, and makes A the last named product.
            shopping.AddItem(A, null);

            // Three adds raised four notifications.
            Assert.Equal((4, "Apple"), (changes, Cart.ProductName));
            var items = Cart.GetShoppingCart().ToSaleItems();
            // A keeps its first place and a null quantity counts as one per add; B keeps the
            // quantity of 2 it was added with.
            Assert.Equal(new[] { ("A", 2, 1.50M), ("B", 2, 2M) }, items.Select(x => (x.ProductCode, x.Quantity, x.Price)));
            var a = items[0];
            Assert.Equal(("Apple", 0.10M, 0.05M, 0.05M), (a.ProductName, a.Discount, a.Fee, a.Deposit));
            // Tax2 works the same way: 1.45 x 1% = 0.0145, kept as 0.01.
            Assert.Equal((0.07M, "ST", 0.10M, 0.01M), (a.TaxRate1, a.TaxId1, a.Tax1, a.Tax2));   // 1.45 x 7% = 0.1015
            // B has no tax rate, so its tax is zero.
            Assert.Equal(0M, items[1].Tax1);
        }

        [Fact]
        public void AProductTheTemperatureMonitorLockedSinceTheSearchLoadedIt_IsNotAdded()
        {
            kiosk.AddProducts(new Product { Code = "M", Name = "Milk", Area = "Cooler" }, new Product { Code = "C", Name = "Chips", Area = "Shelf" });
            // The product list is read before the temperature is raised, so its Milk was loaded
            // while still unlocked.
            var products = kiosk.Repository.GetProducts();
            // 45 on sensor 1 is above the Cooler maximum of 41, so the monitor locks the Cooler
            // products.
            kiosk.Devices.GetDevice<SensorBoard>().SetTemperature(1, 45M);
            var monitor = new TemperatureMonitorService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            monitor.Start();
            try
            {
                // Waits until the monitor has stored the lock on Milk in the repository.
                Assert.True(TestKiosk.Eventually(() => kiosk.Repository.GetProduct("M").TempLocked));
                products.ForEach(x => Session.GetActivity<IShoppingActivity>(true).AddItem(x, null));
                // Only Chips, from the unmonitored Shelf area, is added; Milk is refused even
                // though it came from the earlier read.
                Assert.Equal(new[] { "Chips" }, Cart.ShoppingCart.Select(x => x.Name));
            }
            finally
            {
                // Stopped in finally so the monitor does not keep running after a failed
                // assertion.
                monitor.Stop();
            }
        }

        [Fact]
        public void Checkout_SubmitsTheCartToTheCreditHandler_AsAPurchaseOnTheLoggedInAccount()
        {
            var shopping = Session.GetActivity<IShoppingActivity>(true);
            shopping.AddItem(A, 2);
            shopping.AddItem(B, null);
            // A login that has already succeeded; checkout takes its barcode and account email
            // into the purchase.
            var login = new TransactionData { Barcode = "VE-1", StoredValueInfo = new AccountInfo { Email = "a@b.c" }, Status = CreditHandlerTransactionStatus.SUCCESS };

            var purchase = Session.GetActivity<ICheckoutActivity>(true).Checkout(login);

            Assert.Equal((TransactionType.PURCHASE, TransactionMethod.StoredValue, "VE-1", "a@b.c"), (purchase.TransactionType, purchase.TransactionMethod, purchase.Barcode, purchase.StoredValueInfo.Email));
            // Each A is 1.45 + 0.05 + 0.10 + 0.01 = 1.61, so two make 3.22, and one B at 2 gives
            // 5.22.
            Assert.Equal(2 * (1.45M + 0.05M + 0.10M + 0.01M) + 2M, purchase.Sale.GrandTotal);
            var cart = Cart.GetShoppingCart().ToSale();   // the totals the cart screen shows: the subtotal and tax make up the amount charged
            // The 5.22 splits into 5.00 before tax (two A at 1.50 plus B at 2) and 0.22 of tax
            // (0.10 + 0.01 for each A).
            Assert.Equal((5M, 0.22M, purchase.Sale.GrandTotal), (cart.GrandTotal - cart.GetTax(), cart.GetTax(), cart.GrandTotal));
            Assert.Equal(new[] { 2, 1 }, purchase.Sale.SaleItems.Select(x => x.Quantity));
            var row = kiosk.Repository.GetReloadTransaction(purchase.Id);
            // With no credit handler running, the row stays SUBMITTED, and its SaleData holds the
            // sale as XML with each item's ProductCode.
            Assert.Equal("SUBMITTED", row.Status);
            Assert.Contains("<ProductCode>B</ProductCode>", row.SaleData);
        }

        [Fact]
        public void ResetActivities_EndsTheSessionsActivities_AndEmptiesTheCart()
        {
            var shopping = Session.GetActivity<IShoppingActivity>(true);
            Assert.Same(shopping, Session.GetActivity<IShoppingActivity>(true));
            // With false, GetActivity returns null when the session has no such activity instead
            // of creating one.
            Assert.Null(Session.GetActivity<ICheckoutActivity>(false));
            shopping.AddItem(A, null);

            Session.ResetActivities();

            Assert.Null(Session.GetActivity<IShoppingActivity>(false));
            // After the reset, asking with true builds a new activity.
            Assert.NotSame(shopping, Session.GetActivity<IShoppingActivity>(true));
            // The reset also empties the singleton cart.
            Assert.Empty(Cart.ShoppingCart);
        }

        [Fact]
        public void Language_EveryKeyTheScreensUseGivesItsText_WithPlaceholdersWhereFormatted()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Kiosk.sln"))) root = Path.GetDirectoryName(root);
            // Reads only the .cs files directly in Ui.Kiosk/src, not those in its subfolders.
            var code = string.Concat(Directory.GetFiles(Path.Combine(root, "Ui.Kiosk", "src"), "*.cs").Select(File.ReadAllText));
            // Collects each distinct key passed as a string literal to languageService.GetValue;
            // keys built at run time, or with characters outside \w, are not found.
            var keys = Regex.Matches(code, @"languageService\.GetValue\(""(\w+)""\)").Select(x => x.Groups[1].Value).Distinct().ToList();
            // Keys whose text goes straight into a Format call must carry a {0} placeholder.
            var formatted = Regex.Matches(code, @"Format\(languageService\.GetValue\(""(\w+)""\)").Select(x => x.Groups[1].Value).ToHashSet();
            // strings.json is read from the test output folder, not from the source tree.
            var language = new LanguageService(Path.Combine(AppContext.BaseDirectory, "strings.json"));

            Assert.All(keys, key => Assert.NotEmpty(language.GetValue(key)));
            Assert.All(formatted, key => Assert.Contains("{0}", language.GetValue(key)));
            Assert.Equal("Apple added", string.Format(language.GetValue("PRODUCT_ADDED"), "Apple"));
        }
    }
}
