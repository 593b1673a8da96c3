/*
 * Keeps a kiosk in step with a remote middleware server through long-running polling loops that
 * share one MiddlewareClient, one equipment repository and one CancellationTokenSource. Start runs
 * only a provisioning loop when no API key is configured; otherwise it starts the heartbeat,
 * upload and download loops, each of which sleeps on the token's wait handle between passes so
 * that Stop wakes and ends it. Upload loops read pending sales, reloads, cash collections,
 * messages and events from the repository, usually in batches of ten, and mark them complete only
 * after the server accepts them. Download loops overwrite local products, planograms,
 * displayograms, images, advertisements and promotions with the server's data and raise events for
 * listeners. When the client reports an authorization failure, the loops are cancelled and a
 * restart is scheduled a day later.
 */
using Common;
using DataModel;
using DataModel.Repositories;
using NLog;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Service.TemperatureMonitor;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Reflection;
using Service.Configuration;

namespace Service.Middleware
{
    /// <summary>
    /// The worker loops run on separate long-running tasks and read and write the fields and
    /// properties below without any locking; the events are raised on whichever worker thread
    /// finished the work.
    /// </summary>
    public class MiddlewareService : IMiddlewareService
    {
        private const string SERVICE_NAME = "Middleware Service";

        #region Attributes
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        //Middleware Workers
        public CancellationTokenSource cts;
        Task heartbeatsWorker;
        Task salesWorker;
        Task reloadsWorker;
        Task collectionsWorker;
        Task alertsWorker;
        Task updateProductsWorker;
        Task updateAdvertisementWorker;
        Task updateWeatherWorker;
        Task updateMetadataWorker;
        Task provisioningWorker;
        Task updatePromotionsWorker;
        Task updateNetworkUsageWorker;

        //Middlware Configuration (from configuration file)
        string name;
        /// <summary>
        /// Holds the machine's MAC address, as returned by SerialNumber.GetMacAddress, and is sent
        /// as the metadata MacAddress and Tag and as the provisioning tag.
        /// </summary>
        string serialNumber;
        /// <summary>
        /// String form of the numeric id from the device service. An id of 0 is stored here as "0";
        /// only the startup log turns it into "Not Installed".
        /// </summary>
        string teamViewerId;
        string uri;
        /// <summary>
        /// When this key is empty, Start runs provisioning instead of the normal workers.
        /// Provisioning writes the key it receives to the database but does not set this field, so
        /// the new key is read only by a newly constructed service.
        /// </summary>
        string apiKey;
        int equipmentTypeId;

        //Middleware Client
        public HttpClient httpClient;
        /// <summary>
        /// One client shared by every worker loop. Its Unauthorized event is subscribed in Start
        /// and unsubscribed in Stop.
        /// </summary>
        MiddlewareClient client;

        //Hardware Services
        Service.TemperatureMonitor.ITemperatureMonitorService temperatureMonitorService;
        IDeviceService deviceService;
        ICreditHandlerService creditHandlerService;
        Service.Configuration.IConfigurationService configurationService;
        /// <summary>
        /// Looked up in Start. A null board or a MockSensorBoard counts as having no thermal probe:
        /// temperatures are then left out of the metadata, and the metadata worker stops after its
        /// first successful post.
        /// </summary>
        ISensorBoard sensorBoard;

        //Boolean to track completion of metadata worker.
        bool metadataSent;

        /// <summary>
        /// The local store that all download loops write to and all upload loops read pending
        /// records from.
        /// </summary>
        IEquipmentRepository repository;

        /// <summary>
        /// These events are raised on the worker thread that did the update, not on the thread that
        /// called Start.
        /// </summary>
        public event EventHandler ProductUpdate;
        public event EventHandler AdvertisementUpdate;
        public event EventHandler Reboot;
        public event EventHandler SoftReboot;
        public event EventHandler PromotionUpdate;
        public event EventHandler ServiceStarted;
        #endregion

        #region Properties
        /// <summary>
        /// Set to true by Client_Unauthorized and reset to false by every call to Start.
        /// </summary>
        public bool Unauthorized { get; set; }
        /// <summary>
        /// Filled from each provisioning response, including responses without an API key. It stays
        /// null until the first response arrives.
        /// </summary>
        public string ActivationCode { get; set; }
        /// <summary>
        /// Updated only after the main heartbeat succeeds. DateTime.MinValue means no heartbeat has
        /// succeeded since construction.
        /// </summary>
        public DateTime LastHeartbeat { get; set; }
        /// <summary>
        /// Set after every product cycle, whether or not the individual downloads succeeded,
        /// because each step catches its own exceptions.
        /// </summary>
        public DateTime LastProductUpdate { get; private set; }
        /// <summary>
        /// Read once from the repository in the constructor; nothing in this class changes it
        /// afterwards.
        /// </summary>
        public DateTime LastCollection { get; private set; }
        public DateTime LastCollectionPosted { get; private set; }
        /// <summary>
        /// Set just before a batch of sales is posted, before the server replies, so it marks an
        /// attempt rather than a confirmed delivery.
        /// </summary>
        public DateTime LastSalePosted { get; private set; }
        public DateTime LastLocationUpdate { get; private set; }
        public DateTime LastAdvertisementUpdate { get; private set; }
        public DateTime LastConfigurationUpdate { get; private set; }
        public DateTime LastPromotionUpdate { get; private set; }
        /// <summary>
        /// RunUpdateWeather replaces this only with a non-null result, so a failed fetch keeps the
        /// previous weather.
        /// </summary>
        public WeatherDTO Weather { get; set; }
        /// <summary>
        /// Default scheduler used for every worker task that StartMiddlewareWorker launches.
        /// </summary>
        private TaskScheduler scheduler = TaskScheduler.Default;
        #endregion

        /// <summary>
        /// Reads the name, API key and URI from configuration only here, so later configuration
        /// changes take effect only in a new instance. The repository must already be usable,
        /// because LastCollection is loaded from it during construction.
        /// </summary>
        public MiddlewareService(IDeviceService deviceService, ITemperatureMonitorService tempMonitorService, ICreditHandlerService creditHandlerService, IConfigurationService configurationService, IEquipmentRepository repository, int equipmentTypeId)
        {
            this.deviceService = deviceService;
            this.temperatureMonitorService = tempMonitorService;
            this.creditHandlerService = creditHandlerService;
            this.configurationService = configurationService;

            //create values from configuration file
            this.repository = repository;
            this.equipmentTypeId = equipmentTypeId;
            this.name = configurationService.GetValue(SettingNames.NAME);
            this.apiKey = configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREAPIKEY);
            this.uri = configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREURI);
            // The MAC address doubles as this equipment's serial number in every upload.
            this.serialNumber = Common.SerialNumber.GetMacAddress();
            // Kept as a number first so that 0 can be shown as "Not Installed" in the log below.
            var tvid = deviceService.GetTeamViewerId();
            teamViewerId = tvid.ToString();
            // The client is bound to the URI and key read above. Changing either one later
            // requires a new MiddlewareService.
            this.client = new MiddlewareClient(uri, apiKey);

            Unauthorized = false;

            //Initialize values
            LastHeartbeat = DateTime.MinValue;
            LastProductUpdate = DateTime.MinValue;
            LastLocationUpdate = DateTime.MinValue;
            LastCollectionPosted = DateTime.MinValue;
            // Unlike the other timestamps, which start at DateTime.MinValue, the last collection
            // time is carried over from stored data.
            LastCollection = repository.GetLastCollection();
            LastSalePosted = DateTime.MinValue;
            LastLocationUpdate = DateTime.MinValue;
            LastAdvertisementUpdate = DateTime.MinValue;
            LastConfigurationUpdate = DateTime.MinValue;
            LastPromotionUpdate = DateTime.MinValue;

            // The custom format puts a space between each group of three digits, so an id of
            // 1234567890 is logged as "1 234 567 890".
            var tvidDisplay = tvid == 0 ? "Not Installed" : tvid.ToString("# 000 000 000");
            // Only whether an API key exists is logged, never the key itself.
            logger.Info($"{SERVICE_NAME} - Equpment Name :{name} Uri :{uri} Userame:{name} API Key Set: {!string.IsNullOrEmpty(apiKey)} SerialNumber :{serialNumber} TVID: {tvidDisplay}");
        }

        #region Client Events
        /// <summary>
        /// Cancels the loops through Stop and then sets Unauthorized. The restart task that follows
        /// blocks a thread with Thread.Sleep for 24 hours and is not tied to any token, so a later
        /// Stop does not cancel it. When it wakes, Start creates a new token source, clears
        /// Unauthorized and subscribes again.
        /// </summary>
        private void Client_Unauthorized(object sender, EventArgs e)
        {
            logger.Error("MiddlewareClient reports authorization failure, suspending Middleware Service");
            Stop();
            Unauthorized = true;

            //Run a task in 24 hours to re-start the service
            Task.Factory.StartNew(() => { Thread.Sleep(new TimeSpan(24, 0, 0)); Start(); });
        }
        #endregion

        #region WorkerServices
        /// <summary>
        /// The order of steps matters. The token source must exist before any worker starts,
        /// because StartMiddlewareWorker passes cts.Token, and the sensor board must be looked up
        /// before the metadata worker reads it.
        /// </summary>
        public void Start()
        {
            logger.Info("Middleware Service - Starting Service");
            // A new source is created on each start because a cancelled source cannot be reset.
            // Every loop reads this field on each pass.
            cts = new CancellationTokenSource();
            Unauthorized = false;
            // Stop removes this handler again, so alternating Start and Stop keeps exactly one
            // subscription.
            client.Unauthorized += Client_Unauthorized;

            // The value is taken once per start. A sensor board attached later is seen only after
            // the next Start.
            sensorBoard = deviceService.GetDevice<ISensorBoard>();

            // An empty key means the equipment has not been provisioned yet. In that case only the
            // provisioning loop runs, and none of the data workers start.
            if (string.IsNullOrEmpty(apiKey))
            {
                // The default interval is 900 seconds, so the server is polled for a key every 15
                // minutes.
                StartMiddlewareWorker("Provisioning", provisioningWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREPROVISIONING, 900), RunProvision);
            }
            else
            {
                //Start Workers
                StartMiddlewareWorker("Heartbeat", heartbeatsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWARESENDHEARTBEAT, 150), RunHeartbeat);
                // The hourly default drives the whole product chain, which covers products,
                // planograms, displayograms and images.
                StartMiddlewareWorker("Update Products", updateProductsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREUPDATEPRODUCTS, 3600), RunUpdateProducts);
                // The weather interval is read from the location setting, with a default of 1800
                // seconds.
                StartMiddlewareWorker("Update Weather", updateWeatherWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREUPDATELOCATION, 1800), RunUpdateWeather);
                // The upload loops for sales, collections, messages and reloads default to 120
                // seconds each.
                StartMiddlewareWorker("Post Sales", salesWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWARESENDSALES, 120), RunSales);
                StartMiddlewareWorker("Post Collections", collectionsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWARESENDCOLLECTIONS, 120), RunPostCollections);
                StartMiddlewareWorker("Post Messages", alertsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWARESENDMESSAGES, 120), RunPostMessages);
                StartMiddlewareWorker("Update Advertisements", updateAdvertisementWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREUPDATEADVERTISEMENTS, 3600), RunUpdateAdvertisements);
                StartMiddlewareWorker("Post Reloads", reloadsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWARESENDRELOADS, 120), RunReloads);
                StartMiddlewareWorker("Update Promotions", updatePromotionsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREUPDATEPROMOTIONS, 1800), RunUpdatePromotions);
                // The metadata interval is fixed at 600 seconds rather than read from
                // configuration, so it cannot be disabled by setting it to 0.
                StartMiddlewareWorker("Update Metadata", updateMetadataWorker, 600, RunUpdateMetadata);
                // A configured value of 0 disables the network usage snapshot, as it does for any
                // worker started through StartMiddlewareWorker with a 0 interval.
                StartMiddlewareWorker("Update NetworkUsage", updateNetworkUsageWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREUPDATENETWORKUSAGE, 600), RunUpdateNetworkUsage);
            }
            // Raised in both the provisioning and the normal branch, once the tasks have been
            // queued; it does not wait for any worker's first pass.
            ServiceStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cancelling only signals the loops. Each one finishes its current pass, including any
        /// HTTP call in progress, before it checks the token, and Stop does not wait for them to
        /// end.
        /// </summary>
        public void Stop()
        {
            client.Unauthorized -= Client_Unauthorized;
            logger.Info("Middleware Service - Stopping Service");
            cts.Cancel();
        }

        #endregion

        #region ThreadStart
        /// <summary>
        /// Converts the interval from seconds to a TimeSpan and runs the loop once on its own task;
        /// 150 becomes 00:02:30. An interval of 0 logs a warning and starts nothing.
        /// </summary>
        private void StartMiddlewareWorker(string name, Task task, int interval, Action<TimeSpan> action)
        {
            if (interval != 0)
            {
                logger.Info($"{SERVICE_NAME} - Starting {name} Interval ({interval} Seconds) from Configuration file");
                // LongRunning asks the default scheduler for a dedicated thread, which suits loops
                // that block for their whole lifetime. The token only prevents the task from
                // starting if it is already cancelled; after that, the loop ends by checking cts
                // itself.
                task = Task.Factory.StartNew(() => { action(new TimeSpan(0, 0, interval)); }, cts.Token, TaskCreationOptions.LongRunning, scheduler);
            }
            else
            {
                logger.Warn($"Middleware Service - Disabling {name} - Interval set to 0");
            }
        }

        #region Worker Tasks
        /// <summary>
        /// Each pass sends the main heartbeat, acts on any command returned with it, optionally
        /// sends a second heartbeat for an attached UPT1000 terminal, and then waits one interval.
        /// </summary>
        public void RunHeartbeat(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                string payload;
                // The payload comes back through the out parameter and is examined only when the
                // call succeeds.
                if (!client.Heartbeat(httpClient, name, out payload))
                {
                    logger.Error($"Middleware Service - PostHeartbeat - Error encountered Sending Heartbeat to Kiosk Middleware");
                }
                else
                {
                    // An empty payload means there is no command to run, and the heartbeat is
                    // simply counted as sent.
                    if (!string.IsNullOrEmpty(payload))
                    {
                        logger.Info($"Heartbeat contained payload: {payload}");
                        try
                        {
                            // The payload must be a flat JSON object with string values, for
                            // example {"Command":"SoftReboot"}. Any other shape throws, the catch
                            // below logs it, and the heartbeat still counts as successful.
                            var payloadParams = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(payload);
                            // A payload without a "Command" key is ignored without any log entry.
                            if (payloadParams.ContainsKey("Command"))
                            {
                                switch(payloadParams["Command"])
                                {
                                    case "HardReboot":
                                        // Each reboot event is raised only when a listener is
                                        // attached; otherwise the command is dropped silently.
                                        if (Reboot != null)
                                        {
                                            Reboot(this, EventArgs.Empty);
                                        }
                                        break;
                                    case "SoftReboot":
                                        if (SoftReboot != null)
                                        {
                                            SoftReboot(this, EventArgs.Empty);
                                        }
                                        break;
                                    // These four downloads run synchronously on the heartbeat
                                    // thread, which delays the next heartbeat. Planograms,
                                    // displayograms, images and promotions are not refreshed,
                                    // ProductUpdate is not raised, and the weather result is
                                    // discarded, so the Weather property does not change.
                                    case "DataSync":
                                        UpdateProducts();
                                        UpdateAdvertisements();
                                        UpdateMetadata();
                                        UpdateWeather();
                                        break;
                                    case "ResetTerminal":
                                        // Reboots the payment hardware through RebootTerminal; no
                                        // reboot event is raised.
                                        RebootTerminal();
                                        break;
                                    // An unrecognised command value is logged and ignored.
                                    default:
                                        logger.Error($"Unknown command {payloadParams["Command"]} received");
                                        break;
                                }
                            }
                        } catch(Exception ex)
                        {
                            logger.Error(ex, "An unhandled exception occurred while attempting to process Heartbeat Command");
                        }
                        
                    }

                    // Reached on every successful heartbeat, even when the command processing
                    // above threw an exception.
                    logger.Info($"Middleware Service - PostHeartbeat - Successfully sent Heartbeat to Middleware");
                    LastHeartbeat = DateTime.Now;
                }

                // The second heartbeat is sent only when the attached terminal is a UPT1000 and it
                // is not offline.
                if (deviceService.GetDevice<ICastlesTerminal>() is UPT1000 UPT)
                {
                    //Send heartbeat for UPT as well, if configured
                    if (!UPT.Offline)
                    {
                        // This overload sends the terminal's serial number and IP address and
                        // returns no payload, so commands are read only from the main heartbeat.
                        if (!client.Heartbeat(httpClient, UPT.SerialNumber, UPT.IpAddress))
                        {
                            logger.Error($"Middleware Service - PostHeartbeat - Error encountered Sending Heartbeat to Kiosk Middleware");
                        }
                        else
                        {
                            logger.Info($"Middleware Service - PostHeartbeat - Successfully sent Heartbeat to Middleware");
                        }
                    }
                }

                // WaitOne returns as soon as the token is cancelled, so Stop ends the loop without
                // waiting for the full interval to pass.
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Reboots every supported device that is present: the CastlesPay credit client, the
        /// IngenicoUC285 reader, or both. If neither is present, nothing happens.
        /// </summary>
        public void RebootTerminal()
        {
            if (creditHandlerService.Client is CastlesPay CP)
            {
                CP.RebootTerminal();
            }
            if(deviceService.GetDevice<IMagneticStripeReader>() is IngenicoUC285 I)
            {
                I.RebootTerminal();
            }
        }

        /// <summary>
        /// The loop keeps posting on every interval while a real sensor board is present, so that
        /// the server receives fresh temperatures. It stops after the first success only when there
        /// is no probe. Start does not reset metadataSent, so once it is set, later starts end this
        /// worker at once.
        /// </summary>
        public void RunUpdateMetadata(TimeSpan interval)
        {
            while(!cts.IsCancellationRequested && !metadataSent)
            {
                // A failed post does not set metadataSent, so the worker tries again after one
                // interval.
                if(!UpdateMetadata())
                {
                    logger.Error($"{SERVICE_NAME} - PostMetadata - Error encountered Sending metadata to Middleware");
                }
                else
                {
                    logger.Info($"{SERVICE_NAME} - PostMetadata - Successfully sent metadata to Middleware");
                    //When metadata is send without temperatures, exit this worker thread.
                    if (sensorBoard == null || sensorBoard is MockSensorBoard)
                    {
                        //Flag this full metadata post as sent, then exit the thread.
                        metadataSent = true;
                        logger.Info($"{SERVICE_NAME} - PostMetadata - No thermal probe present, exiting worker task");
                    }
                }
                // The wait still runs after metadataSent has been set, so the task ends one
                // interval later unless Stop cancels it first.
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Returns true only when the client accepts the post. Any exception, such as the entry
        /// assembly having no file version attribute (GetCustomAttribute then returns null), is
        /// logged and reported as false.
        /// </summary>
        public bool UpdateMetadata()
        {
            var mdSent = false;
            try
            {
                var metadata = new MetadataDTO();
                metadata.TeamViewerId = teamViewerId;
                // The same value is assigned to both MacAddress and Tag.
                metadata.MacAddress = metadata.Tag = serialNumber;

                // The "?? """ only covers a Version string that is null; it does not help when the
                // attribute itself is missing.
                var version = Assembly.GetEntryAssembly().GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>().Version;
                metadata.Version = version ?? "";

                // Temperatures are read and serialized only for a real sensor board; otherwise the
                // field is left unset.
                if (sensorBoard != null && !(sensorBoard is MockSensorBoard))
                {
                    metadata.Temperatures = Newtonsoft.Json.JsonConvert.SerializeObject(temperatureMonitorService.GetTemperatures());
                }

                // The post is made under the equipment name read at construction.
                mdSent = client.MetadataUpdate(httpClient, name, metadata);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
            return mdSent;
        }

        /// <summary>
        /// The loop does not stop after a key is saved. It keeps posting on every interval until
        /// cancelled, and each response that carries a key saves it again and raises SoftReboot
        /// again.
        /// </summary>
        public void RunProvision(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                // Each request identifies the equipment by its type id, its TeamViewer id and its
                // MAC-based tag.
                var request = new ProvisionRequestDTO();
                request.equipmentTypeId = equipmentTypeId;
                request.teamViewerId = teamViewerId;
                request.tag = serialNumber;

                // A null response means the request failed; the loop logs the error and retries
                // after one interval.
                var response = client.PostProvision(httpClient, request);
                if (response != null)
                {
                    ActivationCode = response.activationCode;

                    // A response without a key leaves the configuration unchanged; only the
                    // activation code is updated.
                    if (!string.IsNullOrEmpty(response.apiKey))
                    {
                        // The key and the name are both saved before SoftReboot is raised, so a
                        // handler that reloads the configuration sees both values.
                        configurationService.SaveToDB(SettingNames.MIDDLEWARE_MIDDLEWAREAPIKEY, response.apiKey);
                        configurationService.SaveToDB(SettingNames.NAME, response.name);
                        SoftReboot?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    logger.Error($"{SERVICE_NAME} - PostProvision - Error encountered getting provisioning from Middleware");
                }

                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// The order matters: products come first because UpdatePlanograms looks up each slot's
        /// product in the repository. ProductUpdate is raised on every pass, even when every step
        /// failed.
        /// </summary>
        public void RunUpdateProducts(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                UpdateProducts();
                UpdatePlanograms();
                UpdateDisplayograms();
                UpdateProductImages();

                ProductUpdate?.Invoke(this, EventArgs.Empty);
                LastProductUpdate = DateTime.Now;

                cts.Token.WaitHandle.WaitOne(interval);
            }
        }
        /// <summary>
        /// Get updated products from middleware and upsert into local database.
        /// </summary>
        /// <returns>The updated products.</returns>
        public List<Product> UpdateProducts()
        {
            // Holds the repository's current products; it is read only when the server returned a
            // list.
            List<Product> localProds = null;
            // Every imported product is added here, whether or not it changed. The list stays
            // empty when the server returns null or an exception occurs.
            List<Product> changedProds = new List<Product>();
            try
            {
                var products = client.GetProducts(httpClient, name);
                // A null result means the fetch failed, and local data is left untouched. An empty
                // list is handled differently, in the else branch below.
                if (products != null)
                {
                    logger.Info($"{SERVICE_NAME} - GetProducts - There are {products.Count} Products returned from Middleware");
                    //Get current products in DB
                    localProds = repository.GetProducts();

                    if (products.Any())
                    {
                        //Remove any which went missing.
                        var removals = localProds.Where(x => !(from ip in products select ip.Code).ToList().Contains(x.Code)).ToList();
                        // Products are matched by Code. A local product whose code no server
                        // product carries is deleted; for example, local codes A, B and C against
                        // server codes A and C delete B. The server's code list is rebuilt for
                        // each local product.
                        repository.RemoveProducts(removals);

                        //Upsert each imported product
                        foreach (var importProd in products)
                        {
                            // Each product is built fresh from the import rather than loaded from
                            // the stored row, so the upsert receives exactly the server's field
                            // values.
                            var newProd = new Product
                            {
                                Code = importProd.Code,
                                Cost = importProd.Cost,
                                Name = importProd.Name,
                                Area = importProd.Area,
                                Deposit = importProd.Deposit,
                                Discount = importProd.Discount,
                                Fee = importProd.Fee,
                                Price = importProd.Price,
                                TaxRate1 = importProd.TaxRate1,
                                TaxRate2 = importProd.TaxRate2,
                                TaxRate3 = importProd.TaxRate3,
                                TaxRate4 = importProd.TaxRate4,
                                TaxID1 = importProd.TaxID1,
                                TaxID2 = importProd.TaxID2,
                                TaxID3 = importProd.TaxID3,
                                TaxID4 = importProd.TaxID4,
                                TaxName1 = importProd.TaxName1,
                                TaxName2 = importProd.TaxName2,
                                TaxName3 = importProd.TaxName3,
                                TaxName4 = importProd.TaxName4,
                                HotButton = importProd.HotButton,
                                CategoryCode = importProd.CategoryCode,
                                Category = importProd.Category
                            };

                            var barcodes = string.Empty;

                            // A null or empty barcode list becomes an empty string. Otherwise the
                            // codes are joined with commas, so ["123","456"] becomes "123,456".
                            if (importProd.Barcodes != null && importProd.Barcodes.Any())
                            {
                                barcodes = string.Join(",", importProd.Barcodes);
                            }

                            if (newProd.Barcodes != barcodes)
                            {
                                newProd.Barcodes = barcodes;
                            }

                            changedProds.Add(newProd);
                            // Products are written one at a time, so an exception partway through
                            // leaves the earlier products saved and the later ones unchanged.
                            repository.UpsertProduct(newProd);
                        }
                    }
                    else
                    {
                        // An empty server list counts as "no products" and deletes every local
                        // product.
                        repository.RemoveProducts(localProds);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "MiddlewareService - RunUpdateProducts: An unhandled error has occurred");
            }

            return changedProds;
        }

        /// <summary>
        /// Merges the server planogram into local slot records, keyed by slot number, and blanks
        /// any local slot the server no longer lists. Nothing changes when the server returns null
        /// or an empty list.
        /// </summary>
        public List<PlanogramSlot> UpdatePlanograms()
        {
            var updatedSlots = new List<PlanogramSlot>();

            try
            {
                // The server list is fetched before the local one; the local list is read with the
                // flag set to true.
                var importPlanoSlots = client.GetPlanograms(httpClient, name);

                var localPlanoSlots = repository.GetPlanogramSlots(true);

                if ((importPlanoSlots != null) && (importPlanoSlots.Any()))
                {
                    logger.Info($"{SERVICE_NAME} - GetPlanogram - There are {importPlanoSlots.Count} planogram slots returned from Middleware");

                    foreach (var importPlanogramSlot in importPlanoSlots)
                    {
                        // Two lookups per slot number, one with the flag set to true (stored as
                        // unactive) and one with it set to false (stored as active). Below, the
                        // code uses only whether each record is null, plus the first record's
                        // Active, ProductCode and Par values.
                        var unactive = repository.GetPlanogramSlot(importPlanogramSlot.SlotNum, true);
                        var active = repository.GetPlanogramSlot(importPlanogramSlot.SlotNum, false);
                        var productDataImport = repository.GetProduct(importPlanogramSlot.ProductCode);

                        // Slots whose product code is not in the local product table are skipped.
                        // Because their local record is not removed from localPlanoSlots, the
                        // blanking loop later treats them as missing.
                        if (productDataImport != null)
                        {
                            //Slot doesnt exist , make override
                            if (unactive == null)
                            {
                                // A new slot is written only when neither lookup finds a record.
                                if (active == null)
                                {
                                    // New slots are written with Active set to false and FillDate
                                    // set to the local current time.
                                    var po = new PlanogramSlot
                                    {
                                        Active = false,
                                        SlotNum = importPlanogramSlot.SlotNum,
                                        Par = importPlanogramSlot.Par,
                                        FillDate = DateTime.Now,
                                        ProductCode = productDataImport.Code
                                    };
                                    repository.UpsertPlanogramSlot(po);
                                    updatedSlots.Add(po);
                                }
                            }
                            else
                            {
                                // The existing record differs when its product code or its par
                                // level no longer matches the server's.
                                if (unactive.ProductCode != productDataImport.Code ||
                                    unactive.Par != importPlanogramSlot.Par)
                                {
                                    // For a changed slot, a new record is written only when the
                                    // existing one is Active and no second record exists; in every
                                    // other case nothing changes.
                                    if (unactive.Active)
                                    {
                                        if (active == null)
                                        {
                                            var po = new PlanogramSlot
                                            {
                                                Active = false,
                                                SlotNum = importPlanogramSlot.SlotNum,
                                                Par = importPlanogramSlot.Par,
                                                FillDate = DateTime.Now,
                                                ProductCode = productDataImport.Code
                                            };
                                            repository.UpsertPlanogramSlot(po);
                                            updatedSlots.Add(po);
                                        }
                                    }
                                }
                                else
                                {
                                    // When the product and par are unchanged, only LastUpdated is
                                    // refreshed, in UTC, whereas FillDate above uses local time.
                                    unactive.LastUpdated = DateTime.UtcNow;
                                    repository.UpsertPlanogramSlot(unactive);
                                    updatedSlots.Add(unactive);
                                }
                            }
                            // Removing the matched local record means the loop below sees only
                            // slots that the server did not return with a known product.
                            var localRecord = localPlanoSlots.Where(x => x.SlotNum == importPlanogramSlot.SlotNum).FirstOrDefault();
                            localPlanoSlots.Remove(localRecord);
                            updatedSlots.Remove(localRecord);
                        }
                    }

                    //Slots that no longer exist in planogram need to be blanked - add these into "changed" list to draw to developer screen.
                    foreach (var missing in localPlanoSlots)
                    {
                        // A slot is blanked only when no record for it exists under the false
                        // flag.
                        var active = repository.GetPlanogramSlot(missing.SlotNum, false);
                        if (active == null)
                        {
                            // The blank keeps the old par level but has an empty product code.
                            var po = new PlanogramSlot
                            {
                                Active = false,
                                SlotNum = missing.SlotNum,
                                Par = missing.Par,
                                FillDate = DateTime.Now,
                                ProductCode = string.Empty
                            };
                            repository.UpsertPlanogramSlot(po);
                            updatedSlots.Add(po);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "MiddlewareService - RunUpdatePlanograms: An unhandled error has occurred");
            }
            return updatedSlots;
        }

        /// <summary>
        /// Replaces the stored displayograms with the server's full list in a single upsert;
        /// existing data is not compared first. Returns null when the server returns null.
        /// </summary>
        public List<Displayogram> UpdateDisplayograms()
        {
            List<Displayogram> displays = null;
            try
            {
                var importDisplayograms = client.GetDisplayograms(httpClient, name);

                if (importDisplayograms != null)
                {
                    logger.Info($"There are {importDisplayograms.Count} displayograms returned from Middleware");
                    displays = new List<Displayogram>();
                    foreach (var importDisplayogram in importDisplayograms)
                    {
                        var display = new Displayogram
                        {
                            Days = importDisplayogram.Days,
                            Default = importDisplayogram.Default,
                            EndTime = importDisplayogram.EndTime,
                            Selections = new List<DisplayogramSelection>(),
                            StartTime = importDisplayogram.StartTime
                        };

                        // Each selection is copied field by field into a new
                        // DisplayogramSelection, so no server objects are stored directly.
                        foreach (var selection in importDisplayogram.Selections)
                        {
                            display.Selections.Add(new DisplayogramSelection
                            {
                                AlternateName = selection.AlternateName,
                                Position = selection.Position,
                                ProductCode = selection.ProductCode,
                                Row = selection.Row
                            });
                        }

                        displays.Add(display);
                    }
                    // The upsert receives every displayogram the server returned, including an
                    // empty list when the server sends none.
                    repository.UpsertDisplayograms(displays);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, Common.CommonValues.UNHANDLED_EXCEPTION_MSG);
            }
            return displays;
        }

        /// <summary>
        /// Syncs image records and downloads their image data. It returns the records it created or
        /// whose data it refreshed, and returns null when the server returns null.
        /// </summary>
        public List<ProductImage> UpdateProductImages()
        {
            List<ProductImage> updatedImages = null;
            try
            {
                var importImages = client.GetProductImages(httpClient, name);
                if (importImages != null)
                {
                    logger.Info($"{SERVICE_NAME} - GetProductImages - There are {importImages.Count} ProductImages returned from Middleware");
                    updatedImages = new List<ProductImage>();

                    foreach (var importImage in importImages)
                    {
                        ImageTypes imageType;
                        // Enum.TryParse here is case-sensitive and also accepts digit strings.
                        // Types that fail to parse are logged and skipped.
                        if (Enum.TryParse(importImage.ImageType, out imageType))
                        {
                            // An image is identified by its product code together with its image
                            // type.
                            var localImage = repository.GetProductImage(importImage.ProductCode, imageType);

                            // A new record is added to the list straight away, so it is saved even
                            // if the download below fails.
                            if (localImage == null)
                            {
                                localImage = new ProductImage
                                {
                                    ProductCode = importImage.ProductCode,
                                    ImageType = importImage.ImageType,
                                    MimeType = importImage.MimeType,
                                    LastUpdated = importImage.LastUpdated
                                };
                                updatedImages.Add(localImage);
                            }

                            // Data is downloaded when the server's copy is newer or when the local
                            // record has no data file.
                            if (importImage.LastUpdated > localImage.LastUpdated || localImage.DataFile == null)
                            {
                                //Get the datafile from the middleware
                                var dataFile = client.GetProductImage(httpClient, name, importImage.ProductCode, importImage.ImageType);
                                if (dataFile != null)
                                {
                                    // Each download is stored under a newly generated id. The
                                    // previous data file row is not removed here.
                                    localImage.DataFileId = Guid.NewGuid().ToString();
                                    repository.UpsertDataFile(new DataFile { Data = dataFile.Data, Id = localImage.DataFileId });
                                    // A record that already existed is added once, and its
                                    // LastUpdated moves forward only when a download succeeds, so
                                    // a failed download is retried on the next pass.
                                    if (!updatedImages.Contains(localImage)) { localImage.LastUpdated = importImage.LastUpdated; updatedImages.Add(localImage); }
                                }
                                else
                                {
                                    logger.Warn("Middleware Service Missing ProductDataFile on middleware server for Product Code " + localImage.ProductCode);
                                }
                            }
                        }
                        else logger.Warn("Middleware Service Invalid image type " + importImage.ImageType);
                    }
                    // Every new or refreshed record is saved in one call at the end of the pass.
                    repository.UpsertProductImages(updatedImages);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "MiddlewareService - RunUpdateProductImages: An unhandled error has occurred");
            }
            return updatedImages;
        }
       
        /// <summary>
        /// Only marks the pending collections as collected in the repository; it makes no server
        /// call. Errors are logged and swallowed.
        /// </summary>
        public void PostCollection()
        {
            try
            {
                repository.MarkPendingCollectionsCollected();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Middleware Service DoCollection - An unhandled error has occurred");
            }
        }

        /// <summary>
        /// Uploads pending sales on each pass and marks them complete batch by batch, only after
        /// the server accepts each batch.
        /// </summary>
        public void RunSales(TimeSpan interval)
        {
            while(!cts.IsCancellationRequested)
            {
                try
                {
                    // Read fresh on each pass, so sales added during a pass are picked up by the
                    // next one.
                    List<Sale> SaleRecords = repository.GetAllPendingSales();
                    List<Sale> dSaleList = new List<Sale>();

                    // Batches of ten: 23 pending sales are sent as batches of 10, 10 and 3 for i =
                    // 0, 1 and 2.
                    for (int i = 0; i * 10 < SaleRecords.Count; i++)
                    {
                        dSaleList = SaleRecords.Skip(i * 10).Take(10).ToList();

                        if (dSaleList.Any())
                        {
                            LastSalePosted = DateTime.Now;

                            // new DateTimeOffset(DateTime) applies the DateTime's Kind: UTC dates
                            // get a zero offset, and local or unspecified dates get the machine's
                            // local offset.
                            List<SaleDTO> dto = dSaleList.Select(x => new SaleDTO
                            {
                                TransactionDateOffset = new DateTimeOffset(x.TransactionDate),
                                TransactionId = x.TransactionId,
                                TieredPricing = x.TieredPricing,
                                PaymentTypeId = (int)x.PaymentTypeId,
                                GrandTotal = x.GrandTotal,
                                SaleItems = x.SaleItems.Select(y => new SaleItemDTO
                                {
                                    PromotionId = y.PromotionId,
                                    Deposit = y.Deposit,
                                    Discount = y.Discount,
                                    Fee = y.Fee,
                                    Price = y.Price,
                                    ProductCode = y.ProductCode,
                                    ProductName = y.ProductName,
                                    Quantity = y.Quantity,
                                    Tax1 = y.Tax1,
                                    TaxRate1 = y.TaxRate1,
                                    TaxID1 = y.TaxId1,
                                    Tax2 = y.Tax2,
                                    TaxRate2 = y.TaxRate2,
                                    TaxID2 = y.TaxId2,
                                    Tax3 = y.Tax3,
                                    TaxRate3 = y.TaxRate3,
                                    TaxID3 = y.TaxId3,
                                    Tax4 = y.Tax4,
                                    TaxRate4 = y.TaxRate4,
                                    TaxID4 = y.TaxId4,
                                    ScannedBarcode = y.ScannedBarcode
                                }).ToList()
                            }).ToList();

                            // Only this batch is marked complete. A rejected batch stays pending
                            // for the next pass, while the remaining batches are still sent.
                            if (client.PostSales(httpClient, name, dto))
                            {
                                repository.MarkPendingSalesComplete(dSaleList);
                                logger.Info($"MiddlewareService - Successfully Sent {dto.Count} Sales records up to Middleware");
                            }
                            else
                            {
                                logger.Warn($"MiddlewareService - Error encountered Sending {dto.Count} Sales records to Middleware");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the current pass, and any remaining batches wait for the
                    // next interval.
                    logger.Error(ex, $"MiddlewareService - RunSales: An unhandled exception has occured");
                }
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Uses the same batching as RunSales, ten records per post. Only reloads the server
        /// accepts are marked complete, and no timestamp property is updated.
        /// </summary>
        public void RunReloads(TimeSpan interval)
        {
            while(!cts.IsCancellationRequested)
            {
                try
                {
                    List<Reload> ReloadRecords = repository.GetPendingReloads();
                    List<Reload> dReloadList = new List<Reload>();

                    // The condition i * 10 < Count yields one pass per started block of ten, so an
                    // empty list posts nothing.
                    for (int i = 0; i * 10 < ReloadRecords.Count; i++)
                    {
                        dReloadList = ReloadRecords.Skip(i * 10).Take(10).ToList();

                        if(dReloadList.Any())
                        {
                            List<ReloadDTO> dto = dReloadList.Select(x => new ReloadDTO
                            {
                                TransactionDateOffset = new DateTimeOffset(x.TransactionDate),
                                TransactionId = x.TransactionId,
                                ReloadAmount = x.ReloadAmount,
                                PaymentTransactionId = x.PaymentTransactionId,
                                PaymentTypeId = (int)x.PaymentTypeId
                            }).ToList();

                            // A rejected batch stays pending and is sent again on the next pass.
                            if (client.PostReloads(httpClient, name, dto))
                            {
                                repository.MarkPendingReloadsComplete(dReloadList);
                                logger.Info($"MiddlewareService - Successfully Sent {dto.Count} Reload records up to Middleware");
                            }
                            else
                            {
                                logger.Warn($"MiddlewareService - Error encountered Sending {dto.Count} Reload records to Middleware");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"MiddlewareService - RunSales: An unhandled exception has occured");
                }
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Groups pending bills by collection time and posts one cash collection per group, marking
        /// a group's bills complete only when its post succeeds.
        /// </summary>
        public void RunPostCollections(TimeSpan interval)
        {
            while(!cts.IsCancellationRequested)
            {
                try
                {
                    
                    var localBills = repository.GetPendingCollections();
                    if (localBills.Any())
                    {
                                // Collections.Key.Value throws when a pending bill has no
                                // CollectionDate, which ends the whole pass in the catch below.
                                // The transaction id is the collection time in Unix seconds, so a
                                // group that is retried keeps the same id.
                                var cashCollectionList = localBills
                                        .GroupBy(p => p.CollectionDate)
                                        .Select(Collections => new CollectionDTO
                                        {
                                            CollectionDateOffset = new DateTimeOffset(Collections.Key.Value),
                                            TransactionId = new DateTimeOffset(Collections.Key.Value).ToUnixTimeSeconds().ToString(),
                                            Denominations = Collections
                                                .GroupBy(denom => denom.Denomination)
                                                .Select(denomGrp => new CollectionDenominationDTO
                                                {
                                                    Denomination = denomGrp.Key,
                                                    Quantity = denomGrp.Count()
                                                }).ToList(),
                                        }).ToList();

                                // Each denomination entry counts the bills of that value; for
                                // example, three 20s and one 5 give {20: 3, 5: 1}.
                                foreach (var cashCollection in cashCollectionList)
                                {
                                    if (client.PostCashCollection(httpClient, name, cashCollection))
                                    {
                                        // Bills are matched to the group by converting each bill's
                                        // date to a DateTimeOffset. DateTimeOffset equality
                                        // compares the UTC instants, so the match works the same
                                        // way the grouping did.
                                        repository.MarkPendingCollectionsComplete(localBills.Where(x => new DateTimeOffset(x.CollectionDate.Value) == cashCollection.CollectionDateOffset).ToList());
                                        // Updated after each accepted group, so the value reflects
                                        // the most recent successful post.
                                        LastCollectionPosted = DateTime.Now;
                                        logger.Info($"MiddlewareService - Successfully Sent Cash Collection record (ID: {cashCollection.TransactionId}) up to Middleware");
                                    }
                                    else
                                    {
                                        logger.Error($"MiddlewareService - Error encountered Sending Cash Collection record (ID: {cashCollection.TransactionId}) up to Middleware");
                                    }
                                }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"MiddlewareService - An unhandled exception has occured while posting Cash Collections");
                }
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Posts pending messages and then pending events, ten at a time each, and marks each batch
        /// complete only when the server accepts it. Any exception ends the whole method, including
        /// the events part.
        /// </summary>
        public void PostMessages()
        {
            try
            {
                var localMessages = repository.GetPendingMessages();
                var localMessagesList = new List<Message>();

                for (int i = 0; i * 10 < localMessages.Count; i++)
                {
                    localMessagesList = localMessages.Skip(i * 10).Take(10).ToList();

                    if (localMessagesList.Any())
                    {
                        logger.Info($"Posting {localMessagesList.Count} messages to the Middleware");
                        var middlewareMessages = new List<MessageDTO>();
                        foreach (var message in localMessagesList)
                        {
                            var middlewareMessage = new MessageDTO
                            {
                                MessageType = message.MessageType,
                                MessageTimeOffset = new DateTimeOffset(message.MessageTime),
                                Recipient = message.Recipient,
                                Subject = message.Subject,
                                Body = message.Body
                            };
                            // A message's Sale holds JSON text, which is deserialized into a
                            // SaleDTO; an empty value leaves Sale unset.
                            if (!string.IsNullOrEmpty(message.Sale))
                            {
                                middlewareMessage.Sale = Newtonsoft.Json.JsonConvert.DeserializeObject<SaleDTO>(message.Sale);
                            }
                            middlewareMessages.Add(middlewareMessage);
                        }
                        // A rejected batch stays pending and is resent on the next pass.
                        if (client.PostMessages(httpClient, name, middlewareMessages))
                        {
                            repository.MarkPendingMessagesComplete(localMessagesList);
                            logger.Info($"{SERVICE_NAME} - PostMessages - Successfully Sent {localMessagesList.Count} message records up to Middleware");
                        }
                        else
                        {
                            logger.Error($"{SERVICE_NAME} - PostMessages - Error encountered Sending {localMessagesList.Count} message records up to Middleware");
                        }
                    }
                }

                // Events are read as Message records and are marked complete through the same
                // MarkPendingMessagesComplete call as messages.
                var localEvents = repository.GetPendingEvents();
                var localEventsList = new List<Message>();

                for (int i = 0; i * 10 < localEvents.Count; i++)
                {
                    localEventsList = localEvents.Skip(i * 10).Take(10).ToList();

                    if (localEventsList.Any())
                    {
                        logger.Info($"Posting {localEventsList.Count} events to the Middleware");
                        var middlewareEvents = new List<EventDTO>();
                        foreach (var message in localEventsList)
                        {
                            var middlewareEvent = new EventDTO
                            {
                                EventTimeOffset = new DateTimeOffset(message.MessageTime),
                                Subject = message.Subject,
                                Body = message.Body
                            };
                            if (!string.IsNullOrEmpty(message.Sale))
                            {
                                middlewareEvent.Sale = Newtonsoft.Json.JsonConvert.DeserializeObject<SaleDTO>(message.Sale);
                            }
                            // Attachments is a comma-separated list of data file ids, each of
                            // which is loaded from the repository.
                            if (!string.IsNullOrEmpty(message.Attachments))
                            {
                                var datafiles = new List<DataFileDTO>();
                                foreach (var id in message.Attachments.Split(','))
                                {
                                    var dataFile = repository.GetDataFile(id);
                                    // Guid.Parse requires each id to be GUID text, or it throws
                                    // and the rest of the method is abandoned. Every attachment is
                                    // sent with the mime type "image/jpg".
                                    datafiles.Add(new DataFileDTO { Data = dataFile.Data,DataFileGuid =Guid.Parse(dataFile.Id), MimeType="image/jpg",Filename=dataFile.Id });
                                }
                                middlewareEvent.Attachments = datafiles.ToArray();
                            }

                            middlewareEvents.Add(middlewareEvent);
                        }
                        // Events are posted in their own batches, separate from messages, so a
                        // failed message batch does not stop them.
                        if (client.PostEvents(httpClient, name, middlewareEvents))
                        {
                            repository.MarkPendingMessagesComplete(localEventsList);
                            logger.Info($"{SERVICE_NAME} - PostEvents - Successfully Sent {localEventsList.Count} message records up to Middleware");
                        }
                        else
                        {
                            logger.Error($"{SERVICE_NAME} - PostEvents - Error encountered Sending {localEventsList.Count} message records up to Middleware");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{SERVICE_NAME} - An unhandled exception has occured while posting messages");
            }
        }
        
        /// <summary>
        /// Runs PostMessages once per interval. PostMessages catches its own errors, so the loop
        /// itself never throws from that call.
        /// </summary>
        public void RunPostMessages(TimeSpan interval)
        {
            while(!cts.IsCancellationRequested)
            {
                PostMessages();
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Publishes each non-null weather result through the Weather property; a null result keeps
        /// the old value and logs an error.
        /// </summary>
        public void RunUpdateWeather(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                var UpdatedWeather = UpdateWeather();
                if(UpdatedWeather != null) { Weather = UpdatedWeather; }
                else
                {
                    logger.Error("MiddlewareService RunUpdateWeather - Null Weather Received");
                }

                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Returns the server's weather or null on any exception, without setting Weather itself,
        /// so callers other than RunUpdateWeather do not change the stored value.
        /// </summary>
        public WeatherDTO UpdateWeather()
        {
            WeatherDTO locationInfo = null;
            try
            {
                locationInfo = client.GetWeather(httpClient, name);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled error has occurred");
            }
            return locationInfo;
        }
        
        /// <summary>
        /// Advertisements are matched by Title. A local advertisement whose title the server no
        /// longer returns is deleted together with its data file; for example, server titles A and
        /// B against local titles A and C delete C. The server's Id is then used as the local id
        /// for the upsert.
        /// </summary>
        public void UpdateAdvertisements()
        {
            try
            {
                var advertisements = client.GetAdvertisements(httpClient, name);

                if (advertisements != null)
                {
                    //Remove Advertisements no longer returned by the Middleware
                    var localAds = repository.GetAdvertisements();
                    // A left join keeps local ads whose title has no server match; those are the
                    // ones selected for removal.
                    var removed = (from p in localAds join ip in advertisements on p.Title equals ip.Title into gj from ip in gj.DefaultIfEmpty() where (ip == null) select p).ToList();

                    //Remove files for deleted advertisements
                    if (removed.Any())
                    {
                        logger.Info($"Removing {removed.Count()} Advertisements");
                        removed.ForEach(x => localAds.Remove(x));
                        // Each removed advertisement's data file is deleted first, and then the
                        // advertisement rows are removed in one call.
                        removed.ForEach(x => repository.RemoveDataFile(x.DataFile));
                        repository.RemoveAdvertisements(removed);
                    }

                    //Update the database from the Advertisements
                    foreach (var item in advertisements)
                    {
                        //Use the id returned by middleware as the local platform id
                        var thisAd = new Advertisement{
                            Id = item.Id,
                            AdvertisementType = (AdvertisementTypes)item.PlacementType,
                            Title = item.Title,
                            Description = item.Description,
                            StartDate = item.StartDate,
                            EndDate = item.EndDate,
                            ScreenSaver = item.ScreenSaver,
                            HomeScreen = item.HomeScreen,
                            FullScreen = item.FullScreen,
                            ShowTitle = item.ShowTitle,
                            ProductId = item.ProductId,
                            DataFileGuid = item.DataFileGuid.ToString()
                        };
                        // Every server advertisement is upserted on each pass, whether or not it
                        // changed.
                        repository.UpsertAdvertisement(thisAd);
                    }

                    //Invoke an event and log the completion of updating advertisements.
                    AdvertisementUpdate?.Invoke(this, EventArgs.Empty);
                    logger.Info($"MiddlewareService UpdateAdvertisements - Saved {advertisements.Count()} Advertisements to the Database");

                    // AdvertisementUpdate has already been raised at this point, so listeners can
                    // see advertisements whose files have not been downloaded yet.
                    if (advertisements.Any())
                    {
                        // Passes all the advertisement file GUIDs; GetDataFiles asks the
                        // repository which of them need downloading.
                        GetDataFiles(advertisements.Select(x => x.DataFileGuid.ToString()).ToList());
                    }
                }
                else
                {
                    logger.Error("MiddlewareService UpdateAdvertisements - Null Advertisement List Received");
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "MiddlewareService UpdateAdvertisements - An unhandled Exception has occurred");
            }
        }
        
        /// <summary>
        /// Runs UpdateAdvertisements once per interval. That method catches its own errors, so one
        /// failure does not end the loop.
        /// </summary>
        public void RunUpdateAdvertisements(TimeSpan interval)
        {
            while(!cts.IsCancellationRequested)
            {
                UpdateAdvertisements();
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Syncs non-loyalty promotions with the server by PromotionCode and server Id, then syncs
        /// each promotion's product list. Loyalty promotions are never deleted here.
        /// </summary>
        public void UpdatePromotions()
        {
            try
            {
                // Unlike the other fetches, this call takes only the equipment name and is not
                // given httpClient.
                var promotions = client.GetPromotions(name);
                if (promotions != null)
                {
                    logger.Info($"There were {promotions.Count()} promotions returned from Middleware");

                    //get promos from db
                    var localPromos = repository.GetPromos().Where(x => x.PromotionTypeId != PromotionTypes.LOYALTY).ToList();

                    //find and remove any that dont exist on middleware
                    var removedPromos = (from x in localPromos
                                         join lp in promotions on x.PromotionCode equals lp.Id into gj
                                         from lp in gj.DefaultIfEmpty() where lp == null select x).ToList();

                    // Removed promotions are local non-loyalty promotions whose PromotionCode
                    // matches no server Id.
                    if (removedPromos.Any())
                    {
                        logger.Info($"Removing {removedPromos.Count()} promos from the database");
                        removedPromos.ForEach(x => localPromos.Remove(x));
                        repository.RemovePromos(removedPromos);
                    }

                    // When non-loyalty promotions remain after removal, localPromos is widened to
                    // every stored promotion and the loyalty promotions are appended to the import
                    // list. When none remain, loyalty promotions are left untouched.
                    if (repository.GetPromos().Where(x => x.PromotionTypeId != PromotionTypes.LOYALTY).Any())
                    {
                        localPromos = repository.GetPromos();

                        foreach (var loyaltyPromo in repository.GetPromos().Where(x => x.PromotionTypeId == PromotionTypes.LOYALTY).ToList())
                        {
                            // Each appended loyalty promotion goes through the same sync as the
                            // server ones, so its product list is reapplied from its own stored
                            // values.
                            promotions.Add(new PromotionDTO
                            {
                                Adjustment = (double)loyaltyPromo.Adjustment,
                                Days = loyaltyPromo.Days,
                                EndDate = loyaltyPromo.EndDate,
                                StartDate = loyaltyPromo.StartDate,
                                StartTime = loyaltyPromo.StartTime,
                                EndTime = loyaltyPromo.EndTime,
                                Categories = loyaltyPromo.Categories,
                                Title = loyaltyPromo.Title,
                                PromotionTypeId = (int)loyaltyPromo.PromotionTypeId,
                                Id = loyaltyPromo.PromotionCode,
                                Products = loyaltyPromo.PromotionProducts.Select(x => new PromotionProductDTO { ProductCode = x.ProductCode, Adjust = x.Adjust }).ToArray(),
                                LastUpdated = DateTime.Now
                            });
                        }
                    }

                    foreach(var import in promotions)
                    {
                        //get promo from db or create new
                        var promotion = localPromos.Where(x => x.PromotionCode == import.Id).FirstOrDefault();
                        // Only a promotion that is not yet stored has its header fields copied. An
                        // existing promotion keeps its stored title, dates and adjustment, and
                        // only its product list is synced.
                        if(promotion == null)
                        {
                            promotion = new Promotion();
                            // A missing adjustment becomes 0.00.
                            promotion.Adjustment = !import.Adjustment.HasValue ? 0.00M : (decimal)import.Adjustment;
                            promotion.Days = import.Days;
                            promotion.EndDate = import.EndDate;
                            promotion.EndTime = import.EndTime;
                            promotion.LastUpdated = DateTime.Now;
                            promotion.PromotionCode = import.Id;
                            promotion.StartDate = import.StartDate;
                            promotion.StartTime = import.StartTime;
                            promotion.Title = import.Title;
                            promotion.Categories = import.Categories;
                            // The promotion is saved here, before its products are attached, and
                            // saved again after the product sync below.
                            promotion.PromotionTypeId = (PromotionTypes)import.PromotionTypeId;

                            //save the new promotion before updating promotion products
                            repository.UpsertPromos(promotion);
                        }

                        // A promotion loaded without a product list gets an empty one, so the
                        // lookups below do not meet a null.
                        if(promotion.PromotionProducts == null)
                        {
                            promotion.PromotionProducts = new List<PromotionProduct>();
                        }

                        //get imported products from promotion map
                        var importedProducts = new List<PromotionProductDTO>();
                        // Products must not be null: Any() would throw, and the catch would end
                        // the whole update for every promotion that follows.
                        if(import.Products.Any())
                        {
                            foreach(var pp in import.Products)
                            {
                                importedProducts.Add(pp);
                            }
                        }

                        //find locals not in imported and remove those
                        var removedProducts = (from x in promotion.PromotionProducts
                                               join lpp in importedProducts on x.ProductCode equals lpp.ProductCode into gj
                                               from lpp in gj.DefaultIfEmpty()
                                               where lpp == null 
                                               select x).ToList();

                        // Products are removed from the promotion's own list and from the
                        // repository, so that the following upsert does not write them back.
                        if(removedProducts.Any())
                        {
                            //delete removed products from promotion
                            removedProducts.ForEach(x => promotion.PromotionProducts.Remove(x));
                            repository.RemovePromotionProducts(removedProducts);
                        }
                        
                        //add new and update exisiting products in promotion
                        foreach(var item in importedProducts)
                        {
                            //find existing promotionproduct
                            var promotionproduct = promotion.PromotionProducts.Where(x => x.ProductCode == item.ProductCode).FirstOrDefault();
                            //create if not existing
                            if(promotionproduct == null)
                            {
                                // New product entries are added to the promotion's list and saved
                                // with the upsert that follows.
                                promotionproduct = new PromotionProduct();
                                promotion.PromotionProducts.Add(promotionproduct);
                            }
                            //update all the things!
                            promotionproduct.ProductCode = item.ProductCode;
                            // The Adjust value from the import always overwrites the stored value,
                            // including for existing entries.
                            promotionproduct.Adjust = item.Adjust;
                        }

                        //update current promo to database
                        repository.UpsertPromos(promotion);
                        

                    }

                    // Raised only when the server returns a non-null list and the whole update
                    // completes without an exception.
                    PromotionUpdate?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "MiddlewareService UpdatePromotions - An unhandled exception has occurred");
            }
        }
        
        public void RunUpdatePromotions(TimeSpan interval)
        {
            while(!cts.IsCancellationRequested)
            {
                UpdatePromotions();
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Does nothing for a null or empty list. Otherwise the repository picks which GUIDs to
        /// download; each file the server returns with data is saved under its server GUID, and any
        /// file not returned is skipped without a log entry.
        /// </summary>
        public void GetDataFiles(List<string> dataFileGuids)
        {
            if(dataFileGuids != null && dataFileGuids.Any())
            {
                var downloadDataFileList = repository.GetDataFileDownloadList(dataFileGuids);
                // ToList takes a snapshot of the download list before the loop begins writing data
                // files to the repository.
                foreach(var dataFileGuid in downloadDataFileList.ToList())
                {
                    var dataFile = client.GetFile(httpClient, name, dataFileGuid);

                    // A missing file, or one without data, is neither logged nor saved; the next
                    // call can request it again if the repository still lists it.
                    if(dataFile != null && dataFile.Data != null)
                    {
                        logger.Info($"MiddlewareService GetDataFiles - Downloaded {dataFile.DataFileGuid.ToString()} ({dataFile.Data.Length} bytes)");
                        repository.UpsertDataFile(new DataFile() { Id = dataFile.DataFileGuid.ToString(), Data = dataFile.Data });
                    }
                }
            }
        }

        /// <summary>
        /// Records one network usage snapshot per interval. UpdateNetworkUsage catches its own
        /// errors, so the loop keeps running.
        /// </summary>
        public void RunUpdateNetworkUsage(TimeSpan interval)
        {
            while(!cts.IsCancellationRequested)
            {
                UpdateNetworkUsage();
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Saves the cumulative bytes received on each non-loopback interface since it came up, not
        /// the amount per interval. Nothing is saved when no network is available.
        /// </summary>
        public void UpdateNetworkUsage()
        {
            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    var networkInterfaceList = NetworkInterface.GetAllNetworkInterfaces();
                    var NetworkStats = new List<Stats>();

                    for (int i = 0; i < networkInterfaceList.Count(); i++)
                    {
                        if (networkInterfaceList[i].NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        {
                            var PortStats = new Stats();
                            // PhysicalAddress.ToString gives uppercase hex with no separators, so
                            // the key looks like "Network001122AABBCC". Interfaces without a
                            // hardware address produce just "Network".
                            PortStats.Key = "Network" + networkInterfaceList[i].GetPhysicalAddress().ToString();
                            // Only received bytes are recorded, stored as text.
                            PortStats.Value = networkInterfaceList[i].GetIPv4Statistics().BytesReceived.ToString();
                            NetworkStats.Add(PortStats);
                        }
                    }
                    // All the interface entries are saved together in one call per snapshot.
                    repository.UpsertNetworkUsage(NetworkStats);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "MiddlewareService UpdateNetworkUsage - An unhandled Exception has occurred");
            }
        }
        #endregion
        #endregion
    }
}
