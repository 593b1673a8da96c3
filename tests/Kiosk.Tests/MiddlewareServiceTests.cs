/*
 * Runs MiddlewareService against the StubServer's middleware endpoints (BackOffice), covering
 * provisioning, heartbeat commands, product, advertisement and promotion sync, and the posting of
 * sales, reloads, collections, messages, events and metadata. The constructor only starts the
 * stubs; each test calls Create with its own settings, which builds the kiosk, a
 * TemperatureMonitorService and the service with a fresh HttpClient. Nothing runs until Start
 * launches the service's workers, and tests wait on outcomes with Until. Many tests then edit the
 * back-office data with BackOffice.Change and call an Update method directly, asserting the
 * follow-up sync right after it returns. Dispose stops a started service and retries the kiosk
 * cleanup while its files are still in use.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using DataModel;
using Microsoft.EntityFrameworkCore;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Service.Middleware;
using Service.TemperatureMonitor;
using Stubs;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// MiddlewareService joined as App joins it, against the Kiosk Middleware stand-in
    /// </summary>
    public sealed class MiddlewareServiceTests : IDisposable
    {
        private readonly StubServer stubs = new StubServer();
        private TestKiosk kiosk;
        private TemperatureMonitorService temperatures;
        private MiddlewareService service;

        private KioskMiddleware BackOffice => stubs.Middleware;
        /// <summary>
        /// The API key the back office maps to KIOSK-1, which most tests pass to Create so the
        /// service is authorized. Single fails unless exactly one key maps to that name.
        /// </summary>
        private string Key => BackOffice.Kiosks.Single(x => x.Value == "KIOSK-1").Key;

        public MiddlewareServiceTests() => stubs.Start();

        private void Create(string apiKey, params (SettingNames, string)[] settings)
        {
            // The caller's settings come first, with NAME, the API key and the middleware URI
            // appended after them.
            kiosk = new TestKiosk(settings.Append((SettingNames.NAME, "KIOSK-1")).Append((SettingNames.MIDDLEWARE_MIDDLEWAREAPIKEY, apiKey))
                .Append((SettingNames.MIDDLEWARE_MIDDLEWAREURI, stubs.BaseUrl + "/middleware")).ToArray());
            temperatures = new TemperatureMonitorService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            service = new MiddlewareService(kiosk.Devices, temperatures, new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository),
                kiosk.Configuration, kiosk.Repository, 1) { httpClient = new HttpClient() };
        }

        public void Dispose()
        {
            // service is null when Create never ran, and Stop is called only when the service has
            // a cts.
            if (service?.cts != null) service.Stop();
            stubs.Dispose();
            for (var attempt = 1; ; attempt++)   // a worker may still be finishing its last call
            {
                Thread.Sleep(300);
                // Makes up to ten tries, 300 ms apart. An IOException is swallowed on tries 1 to 9
                // and rethrown on the tenth, and a null kiosk returns after the first pause.
                try { kiosk?.Dispose(); return; } catch (IOException) when (attempt < 10) { }
            }
        }

        private KioskContext Db() => new KioskContext(Path.Combine(kiosk.Folder, "kiosk.db"));

        /// <summary>
        /// Fails the test with "timed out" when the condition is not met within Eventually's limit
        /// of 15.
        /// </summary>
        private static void Until(Func<bool> condition) => Assert.True(TestKiosk.Eventually(condition, 15), "timed out");

        [Fact]
        public void Provisioning_SavesTheKeyAndNameOnceActivated_AndAsksForASoftReboot()
        {
            // Starts with an empty API key and provisioning on. The service obtains an activation
            // code but saves no key and raises no SoftReboot until it is activated.
            Create("", (SettingNames.MIDDLEWARE_MIDDLEWAREPROVISIONING, "1"));
            var softReboots = 0;
            service.SoftReboot += (s, e) => softReboots++;
            service.Start();
            Until(() => ((IMiddlewareService)service).ActivationCode != null);
            Assert.Equal((0, ""), (softReboots, kiosk.Configuration.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREAPIKEY)));

            // Activating the code as KIOSK-7 makes the service save the issued key and the new
            // name, then raise SoftReboot. The saved key is checked to be the one the back office
            // maps to KIOSK-7.
            BackOffice.Activate(service.ActivationCode, "KIOSK-7");
            Until(() => softReboots > 0);
            Assert.Equal("KIOSK-7", BackOffice.Kiosks[kiosk.Configuration.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREAPIKEY)]);
            Assert.Equal("KIOSK-7", kiosk.Configuration.GetValue(SettingNames.NAME));
        }

        [Fact]
        public void Heartbeat_CarriesTheCommandsQueuedForTheKiosk()
        {
            Create(Key, (SettingNames.DEVICES_ATTACHED, "IngenicoUC285"), (SettingNames.MIDDLEWARE_MIDDLEWARESENDHEARTBEAT, "1"),
                (SettingNames.MIDDLEWARE_MIDDLEWAREUPDATEPRODUCTS, "0"));
            var events = new ConcurrentQueue<string>();
            service.Reboot += (s, e) => events.Enqueue("reboot");
            service.SoftReboot += (s, e) => events.Enqueue("soft reboot");
            // All four commands are queued before Start. HardReboot and SoftReboot raise Reboot
            // and SoftReboot in queue order, and ResetTerminal reboots the attached terminal once.
            foreach (var command in new[] { "HardReboot", "SoftReboot", "DataSync", "ResetTerminal" })
            {
                BackOffice.QueueCommand("KIOSK-1", command);
            }
            service.Start();

            // Waits on the terminal's reboot count, then checks that the events were exactly
            // reboot followed by soft reboot.
            Until(() => kiosk.Devices.GetDevice<IngenicoUC285>().Reboots == 1);
            Assert.Equal(new[] { "reboot", "soft reboot" }, events);
            Assert.Equal(3, kiosk.Repository.GetProducts().Count);   // by DataSync: the products worker is off
            // LastHeartbeat moves off DateTime.MinValue once a heartbeat has been recorded.
            Assert.NotEqual(DateTime.MinValue, service.LastHeartbeat);
        }

        [Fact]
        public void TheCastlesPayTerminalsHeartbeat_IsPostedUnderTheSerialNumberTheTerminalReported()
        {
            // The terminal reports 000123456 and the heartbeat is found under 123456, without the
            // leading zeros. The Factory check confirms that the CREDITHANDLER_CLIENT setting
            // picks the CastlesPay client.
            Create(Key, (SettingNames.DEVICES_ATTACHED, "UPT1000"), (SettingNames.CREDITHANDLER_CLIENT, "CastlesPay"), (SettingNames.MIDDLEWARE_MIDDLEWARESENDHEARTBEAT, "1"));
            ((UPT1000)kiosk.Devices.GetDevice<ICastlesTerminal>()).SerialNumber = "000123456";
            Assert.IsType<CastlesPay>(CreditHandlerClient.Factory(kiosk.Devices, new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository), kiosk.Configuration));
            service.Start();
            Until(() => BackOffice.Posted("123456", "heartbeats").Any());
        }

        [Fact]
        public void Products_SyncWithPlanogramsDisplayogramsAndImages_AndRaiseProductUpdate()
        {
            Create(Key);
            var updates = 0;
            service.ProductUpdate += (s, e) => updates++;
            // Seeds product 100, which is TempLocked, and product 900, which the back office does
            // not list. After the sync 900 is deleted, and 100 takes the back-office values but
            // keeps TempLocked true. Barcodes are joined with commas, and a product without
            // barcodes gets "".
            kiosk.AddProducts(new Product { Code = "100", Name = "Old cola", TempLocked = true }, new Product { Code = "900", Name = "Gone" });
            service.Start();

            Until(() => updates == 1);
            var products = kiosk.Repository.GetProducts().ToDictionary(x => x.Code);
            Assert.Equal(new[] { "100", "200", "300" }, products.Keys.OrderBy(x => x));
            var cola = products["100"];
            Assert.Equal(("Cola", 1.50M, 0.07M, "ST", "049000000443,049000000450", true), (cola.Name, cola.Price, cola.TaxRate1, cola.TaxID1, cola.Barcodes, cola.TempLocked));
            Assert.Equal("", products["300"].Barcodes);
            // Planogram slots are compared as sorted (slot, product, par) tuples.
            Assert.Equal(new[] { (1, "100", 6), (2, "200", 4) }, kiosk.Repository.GetPlanogramSlots(false).Select(x => (x.SlotNum, x.ProductCode, x.Par)).OrderBy(x => x));
            using (var db = Db())
            {
                var display = db.Displayograms.Include(x => x.Selections).Single();
                Assert.Equal((new TimeSpan(6, 0, 0), "Cold cola"), (display.StartTime, display.Selections.OrderBy(x => x.Position).First().AlternateName));
            }
            // The thumbnail bytes stored for 100 equal the back office's base64 image data.
            Assert.Equal(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUg=="), kiosk.Repository.GetProductImage("100", ImageTypes.Thumbnail).DataFile.Data);

            // The edit raises 100's price, drops 200, adds 400, and gives image 0 a newer
            // LastUpdated and new data. After the Update calls, 100 is at 1.75, 300 is unchanged
            // at 2.50 and 400 is at 1.0, and the image is replaced by the bytes 1, 2, 3.
            BackOffice.Change(x =>
            {
                var list = x["products"].AsArray();
                list[0]["Price"] = 1.75;
                list.RemoveAt(1);
                list.Add(new JsonObject { ["Code"] = "400", ["Name"] = "Water", ["Price"] = 1.0 });
                x["productimages"][0]["LastUpdated"] = "2026-02-01T00:00:00";
                x["productimages"][0]["Data"] = "AQID";
            });
            service.UpdateProducts();
            service.UpdateProductImages();
            Assert.Equal(new[] { ("100", 1.75M), ("300", 2.50M), ("400", 1.0M) }, kiosk.Repository.GetProducts().Select(x => (x.Code, x.Price)).OrderBy(x => x));
            Assert.Equal(new byte[] { 1, 2, 3 }, kiosk.Repository.GetProductImage("100", ImageTypes.Thumbnail).DataFile.Data);

            // An empty product list removes every local product; it is not ignored.
            BackOffice.Change(x => x["products"] = new JsonArray());
            service.UpdateProducts();
            Assert.Empty(kiosk.Repository.GetProducts());
        }

        [Fact]
        public void Sales_ArePostedInBatchesOfTen_AndMarkedSentOnlyWhenAccepted()
        {
            Create(Key);
            // Creates twelve sales: T1 to T11 and a twelfth with no TransactionId. In batches of
            // ten, T1 to T10 are accepted and marked sent, while T11 and the id-less sale form a
            // second batch. The wait therefore ends at a pending count of 2.
            for (var i = 1; i <= 12; i++)
            {
                kiosk.Repository.UpsertSale(new Sale { TransactionId = i == 12 ? null : "T" + i, TransactionDate = DateTime.Now, GrandTotal = i,
                    SaleItems = { new SaleItem { ProductCode = "100", Quantity = 1, Price = i, TaxId1 = "ST" } } });
            }
            service.Start();

            Until(() => kiosk.Repository.GetAllPendingSales().Count == 2);
            var posted = BackOffice.Posted("KIOSK-1", "sales");
            Assert.Equal(Enumerable.Range(1, 10).Select(i => "T" + i), posted.Select(x => (string)x["TransactionId"]));
            // SaleItem.TaxId1 is posted under the JSON name TaxID1.
            Assert.Equal("ST", (string)posted[0]["SaleItems"][0]["TaxID1"]);
            Assert.Equal(new[] { "T11", null }, kiosk.Repository.GetAllPendingSales().Select(x => x.TransactionId));   // its batch was refused
        }

        [Fact]
        public void ReloadsCollectionsMessagesAndEvents_ArePostedAndMarkedSent()
        {
            Create(Key);
            kiosk.Repository.UpsertReload(new Reload { TransactionId = "R1", TransactionDate = DateTime.Now, ReloadAmount = 5M, PaymentTypeId = PaymentTypes.CREDIT, PaymentTransactionId = "T-9" });
            // Each round adds bills and then calls PostCollection, so the first collection holds
            // two 1s and the second one 5. Each posted collection lists a single denomination with
            // its count: (1, 2) and (5, 1).
            foreach (var denominations in new[] { new[] { 1M, 1M }, new[] { 5M } })
            {
                using (var db = Db())
                {
                    db.Bills.AddRange(denominations.Select(x => new DataModel.Entities.Bill { Denomination = x }));
                    db.SaveChanges();
                }
                service.PostCollection();   // the cash box emptied
            }
            var snapshot = Guid.NewGuid().ToString();
            kiosk.Repository.UpsertDataFile(new DataFile { Id = snapshot, Data = new byte[] { 1, 2, 3 } });
            var sale = new Sale { TransactionId = "T-5", TransactionDate = new DateTime(2026, 3, 1, 12, 0, 0), SaleItems = { new SaleItem { ProductCode = "100", TaxId1 = "ST" } } };
            // The first message has no recipient and carries a sale and the snapshot file id, and
            // it is posted as an event. The second message has a recipient and is posted as a
            // message.
            kiosk.Repository.AddMessage(MessageTypes.Error, "", "ShoppingCartCancelled", null, sale, snapshot);
            kiosk.Repository.AddMessage(MessageTypes.Error, "ops@example.com", "Low stock", "Cola", null, null);
            service.Start();

            // Waits until all four pending queues are empty.
            Until(() => !kiosk.Repository.GetPendingReloads().Any() && !kiosk.Repository.GetPendingCollections().Any()
                && !kiosk.Repository.GetPendingMessages().Any() && !kiosk.Repository.GetPendingEvents().Any());
            Assert.Equal("T-9", (string)BackOffice.Posted("KIOSK-1", "reloads").Single()["PaymentTransactionId"]);
            Assert.Equal(new[] { (1M, 2), (5M, 1) }, BackOffice.Posted("KIOSK-1", "collections").Select(x => x["Denominations"].AsArray().Single())
                .Select(x => ((decimal)x["Denomination"], (int)x["Quantity"])).OrderBy(x => x));
            Assert.Equal("ops@example.com", (string)BackOffice.Posted("KIOSK-1", "messages").Single()["Recipient"]);
            var posted = BackOffice.Posted("KIOSK-1", "events").Single();
            Assert.Equal(("ShoppingCartCancelled", "T-5", "ST"), ((string)posted["Subject"], (string)posted["Sale"]["TransactionId"], (string)posted["Sale"]["SaleItems"][0]["TaxID1"]));
            // TransactionDateOffset carries the local offset of the sale's date, so parsing it
            // gives back the same instant.
            Assert.Equal(new DateTimeOffset(sale.TransactionDate), DateTimeOffset.Parse((string)posted["Sale"]["TransactionDateOffset"]));
            // The attachment carries the snapshot's guid and its bytes 1, 2, 3 encoded as base64.
            Assert.Equal((snapshot, "AQID"), ((string)posted["Attachments"][0]["DataFileGuid"], (string)posted["Attachments"][0]["Data"]));
        }

        [Fact]
        public void Advertisements_AreStoredWithTheirFiles_AndRemovedOnesDeleted()
        {
            Create(Key);
            service.Start();
            // Counting only advertisements that have a DataFile makes the wait cover the file
            // downloads too.
            Until(() => kiosk.Repository.GetAdvertisements().Count(x => x.DataFile != null) == 2);
            var summer = kiosk.Repository.GetAdvertisements().Single(x => x.Id == 1);
            Assert.Equal(((AdvertisementTypes)1, "Summer drinks", true, "100"), (summer.AdvertisementType, summer.Title, summer.ScreenSaver, summer.ProductId));
            Assert.Equal(Convert.FromBase64String("AAAAGGZ0eXBtcDQy"), summer.DataFile.Data);

            // Removing the first advertisement from the back office and syncing deletes
            // advertisement 1 and its data file, leaving only advertisement 2.
            BackOffice.Change(x => x["advertisements"].AsArray().RemoveAt(0));
            service.UpdateAdvertisements();
            Assert.Equal(new[] { 2 }, kiosk.Repository.GetAdvertisements().Select(x => x.Id));
            Assert.Null(kiosk.Repository.GetDataFile(summer.DataFileGuid));
        }

        [Fact]
        public void Promotions_AreStored_AndFollowTheBackOffice()
        {
            Create(Key);
            service.Start();
            // Waits for three promotion products across all promotions. The edit below drops the
            // second promotion and replaces PROMO-1's second product with 300 at 0.30.
            Until(() => kiosk.Repository.GetPromos().Sum(x => x.PromotionProducts.Count) == 3);
            var promotion = kiosk.Repository.GetPromos().Single(x => x.PromotionCode == "PROMO-1");
            Assert.Equal(("Cola and chips", 0.25M, (PromotionTypes)2), (promotion.Title, promotion.Adjustment, promotion.PromotionTypeId));

            BackOffice.Change(x =>
            {
                var promotions = x["promotions"].AsArray();
                promotions.RemoveAt(1);
                var products = promotions[0]["Products"].AsArray();
                products.RemoveAt(1);
                products.Add(new JsonObject { ["ProductCode"] = "300", ["Adjust"] = 0.30 });
            });
            service.UpdatePromotions();
            promotion = kiosk.Repository.GetPromos().Single();
            Assert.Equal(new[] { ("100", 0.25M), ("300", 0.30M) }, promotion.PromotionProducts.Select(x => (x.ProductCode, x.Adjust)).OrderBy(x => x));
        }

        [Theory]
        [InlineData("SensorBoard")]
        [InlineData("MockSensorBoard")]
        public void WeatherMetadataAndNetworkUsage_AreUpdated_WithTemperaturesOnlyFromARealSensorBoard(string board)
        {
            Create(Key, (SettingNames.DEVICES_ATTACHED, board));
            // Sensor 1 is set to 38 only when GetDevice<SensorBoard> returns a device. The posted
            // metadata must contain "1":38 for SensorBoard and must not for MockSensorBoard, and
            // its Tag must be the MAC address.
            kiosk.Devices.GetDevice<SensorBoard>()?.SetTemperature(1, 38M);
            temperatures.Start();
            service.Start();

            Until(() => service.Weather != null && BackOffice.Posted("KIOSK-1", "metadata").Any());
            var metadata = BackOffice.Posted("KIOSK-1", "metadata").Single();
            Assert.Equal(Common.SerialNumber.GetMacAddress(), (string)metadata["Tag"]);
            Assert.Equal(board == "SensorBoard", ((string)metadata["Temperatures"])?.Contains("\"1\":38") == true);
            using (var db = Db())
            {
                // One context stays open across the polls until a Stats row appears.
                Until(() => db.Stats.Any());
            }
            // Only this test starts the temperature service, so it is stopped here.
            temperatures.Stop();
        }

        [Fact]
        public void AnUnauthorisedAnswer_StopsTheService()
        {
            // The back office does not know this key. The service sets Unauthorized, cancels its
            // own cts and saves no products.
            Create("unknown-key");
            service.Start();
            Until(() => service.Unauthorized);
            Assert.True(service.cts.IsCancellationRequested);
            Assert.Empty(kiosk.Repository.GetProducts());
        }
    }
}
