/*
 * Queues payment transactions (sales, reloads, balance inquiries) for a pluggable payment client
 * and persists each one to the repository. It also keeps locally hashed stored-value balances so
 * purchases and reloads can go ahead offline. Start first reloads unfinished rows from the
 * database and resubmits them, then launches a supervisor that keeps two loops alive: a 250 ms
 * transaction loop and a 10 minute batch loop. Submitted items go onto a locked inbound stack,
 * move one per pass into the locked working list, are filtered by attempt count, age and retry
 * timing, and are handed to the client. SaveToDB is the one path that writes transaction rows, and
 * it redacts card data once a transaction reaches a final status.
 */
using Common;
using DataModel;
using DataModel.Repositories;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler.Helpers;
using Service.Device;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Service.CreditHandler
{
    /// <summary>
    /// In-memory transaction state belongs to one instance, but the cancellation source is static.
    /// The loops read that static field on every pass, so a later Start on any instance replaces
    /// the token they check.
    /// </summary>
    public class CreditHandlerService : ICreditHandlerService
    {
        /// <summary>
        /// Both serializers are static and reused by every SaveToDB call. xs writes the Sale; xcs
        /// writes the card swipe list, including the empty list stored in place of swipes once a
        /// transaction is final.
        /// </summary>
        private static XmlSerializer xs = new XmlSerializer(typeof(Sale));
        private static XmlSerializer xcs = new XmlSerializer(typeof(List<CardData>));
        private static TaskScheduler scheduler = TaskScheduler.Default;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static CancellationTokenSource cts;
        /// <summary>
        /// Number of offline items found ready in the latest processing pass. TransactionProcessor
        /// writes it and BatchProcessor reads it for its periodic notice. It is only refreshed when
        /// at least one item is ready, so it keeps its old value when the ready list is empty.
        /// </summary>
        private int pendingProcessingCount = 0;

        private const string SERVICE_NAME = "Credit Handler Service";

        private IDeviceService deviceService;
        private IConfigurationService configurationService;
        private IEquipmentRepository repository;

        /// <summary>
        /// Working set scanned by both loops; additions and removals happen under
        /// lock(transactions).
        /// </summary>
        private List<TransactionData> transactions;
        /// <summary>
        /// Hand-off buffer from SubmitTransaction to the processing loop. Because it is a stack,
        /// the newest submission moves first, one item per 250 ms pass. GetPendingTransactions
        /// restores chronological order by sorting on TransactionDate.
        /// </summary>
        private Stack<TransactionData> inboundTransactions;
        
        /// <summary>
        /// Each event carries a readable message. ClientFailure and AuthorizationFailure come from
        /// the On* methods, TransactionFailure from each failed item that TransactionProcessor
        /// removes, TransactionReversed from ReverseTransaction, and PendingOfflineTransactions
        /// from BatchProcessor and OnPendingOfflineTransactions.
        /// </summary>
        public event EventHandler<string> ClientFailure;
        public event EventHandler<string> TransactionFailure;
        public event EventHandler<string> TransactionReversed;
        public event EventHandler<string> PendingOfflineTransactions;

        public event EventHandler<string> AuthorizationFailure;

        public event EventHandler ServiceStarted;
        /// <summary>
        /// Payment client that does the actual processing. It has to be set through
        /// SetCreditHandlerClient before Start, because TransactionProcessor, BatchProcessor,
        /// GetPendingTransactions and the pass-through queries all dereference it directly.
        /// </summary>
        public ICreditHandlerClient Client { get; private set; }

        /// <summary>
        /// Only stores the dependencies and creates empty collections; no database access happens
        /// until Start.
        /// </summary>
        public CreditHandlerService(IDeviceService deviceService, IConfigurationService configurationService, IEquipmentRepository repository)
        {
            this.deviceService = deviceService;
            this.configurationService = configurationService;
            this.repository = repository;
            transactions = new List<TransactionData>();
            inboundTransactions = new Stack<TransactionData>();
        }

        public void Start()
        {
            // Recovery and resubmission run synchronously before the worker starts, so the inbound
            // stack already holds recovered items when the first processing pass runs.
            InitTransactions();

            cts = new CancellationTokenSource();
            // LongRunning asks the default scheduler for a dedicated thread; DoWork then
            // supervises the two processing loops until cancellation.
            Task.Factory.StartNew(() => DoWork(), cts.Token, TaskCreationOptions.LongRunning, scheduler);

            ServiceStarted?.Invoke(this, EventArgs.Empty);
        }
        public void Stop()
        {
            // Cancelling the shared token also signals its WaitHandle. Each loop therefore wakes
            // from its wait and exits at the next while check, instead of waiting out its full
            // interval.
            cts.Cancel();
        }

        public void SetCreditHandlerClient(ICreditHandlerClient client)
        {
            Client = client;
        }

        /// <summary>
        /// Records the stored-value balance returned with a finished transaction, keyed by the
        /// SHA-256 hex of its card number, which is the same key GetOfflineBalance looks up.
        /// Nothing is written when the card number is empty or the transaction carries no
        /// attributes. Exceptions are logged rather than thrown, so cleanup in TransactionProcessor
        /// carries on.
        /// </summary>
        private void UpdateOfflineBalance(TransactionData transaction)
        {
            try
            {
                var hash = string.Empty;
                if (!string.IsNullOrEmpty(transaction.GetStoredValueCardNumber()))
                {
                    using (SHA256 sha = SHA256.Create())
                    {
                        StringBuilder sBuilder = new StringBuilder();
                        UTF8Encoding encodingUTF8 = new UTF8Encoding();
                        // Each of the 32 digest bytes becomes two lowercase hex digits, giving a
                        // fixed 64-character key; a byte of 10 is written as 0a.
                        sha.ComputeHash(encodingUTF8.GetBytes(transaction.GetStoredValueCardNumber())).ToList().ForEach((x) =>
                        {
                            sBuilder.Append(x.ToString("x2"));
                        });
                        hash = sBuilder.ToString();
                    }

                    if (transaction.StoredValueInfo?.Attributes != null)
                    {
                        // The attributes are stored as a JSON string next to the numeric balance.
                        var attributes = Newtonsoft.Json.JsonConvert.SerializeObject(transaction.StoredValueInfo.Attributes);
                        var balance = new Balance
                        {
                            Hash = hash,
                            AccountId = transaction.StoredValueInfo.AccountId,
                            Amount = transaction.StoredValueInfo.Balance,
                            Attributes = attributes
                        };
                        repository.UpsertBalance(balance);
                    }
                }
            }
            catch (Exception ex) { logger.Error(ex, "An unhandled exception has occurred while attempting to record offline balance"); }
        }
        /// <summary>
        /// Adds a reload amount to the locally stored balance and copies the new total into the
        /// transaction's StoredValueInfo. For example, a stored 10.00 plus a ReloadAmount of 5.00
        /// gives 15.00 in both places. Returns false when GetOfflineBalance yields null, which also
        /// covers offline sales being disabled.
        /// </summary>
        public bool ReloadOffline(TransactionData transaction)
        {
            var bSuccess = false;
            try
            {
                var balance = this.GetOfflineBalance(transaction.GetStoredValueCardNumber());
                if (balance != null)
                {
                    var newBalance = balance.Amount + transaction.ReloadAmount;
                    logger.Info("Local Account Balance - Incrementing Existing - " + balance.Amount.ToString("c") + " + " + transaction.ReloadAmount.ToString("c") + " = " + newBalance.ToString("c"));
                    // The chained assignment gives the repository record and the transaction the
                    // same computed total.
                    transaction.StoredValueInfo.Balance = balance.Amount = newBalance;
                    repository.UpsertBalance(balance);
                    bSuccess = true;
                }
                else
                {
                    logger.Error("Local Account Balance - Not Found");
                }
            }
            catch (Exception ex) { logger.Error(ex, "Unhandled exception has occurred while attempting to update offline balance from reload"); }
            return bSuccess;
        }
        /// <summary>
        /// Looks up the local balance by the SHA-256 hex of the credential. Returns null when
        /// offline sales are disabled or the lookup throws. A missing record is created on the spot
        /// with the configured default balance when that default is zero or more: a default of
        /// 20.00 creates and returns a 20.00 record with an empty AccountId. A negative default
        /// leaves the result null.
        /// </summary>
        public Balance GetOfflineBalance(string credential)
        {
            Balance response = null;
            // Both settings are read before the try block, so an exception from a configuration
            // read reaches the caller instead of being logged here.
            bool enable = configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINESALES, false);
            decimal offlineBalance = configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINESALESDEFAULTBALANCE, decimal.Zero);

            try
            {
                if (enable)
                {
                    string hash = string.Empty;
                    // This must hash exactly as UpdateOfflineBalance does; otherwise balances
                    // written after online transactions would never be found here.
                    using (SHA256 sha = SHA256.Create())
                    {
                        StringBuilder sBuilder = new StringBuilder();
                        UTF8Encoding encodingUTF8 = new UTF8Encoding();
                        sha.ComputeHash(encodingUTF8.GetBytes(credential)).ToList().ForEach((x) =>
                        {
                            sBuilder.Append(x.ToString("x2"));
                        });
                        hash = sBuilder.ToString();
                    }
                    response = repository.GetBalanceByHash(hash);
                    if (response == null)
                    {
                        if (offlineBalance >= decimal.Zero)
                        {
                            logger.Info("Offline Balance not found, Setting temp balance to " + offlineBalance.ToString("c"));
                            response = new Balance()
                            {
                                AccountId = string.Empty,
                                Hash = hash,
                                Amount = offlineBalance
                            };
                            // The temporary record is saved at once, so later calls find it rather
                            // than creating it again from the default.
                            repository.UpsertBalance(response);
                        }
                        else {
                            logger.Error("Offline Balance not found, Temp balance = 0");
                        }
                    }
                    else {
                        logger.Info("Offline Balance found, current balance is " + response.Amount.ToString("c"));
                    }
                }

            }
            catch (Exception ex) { logger.Error(ex, "An unhandled exception has occurred while Retreiving Offline Balance"); }
            return response;
        }
        /// <summary>
        /// Deducts the grand total from the local balance, stamps LastUpdated, saves the record and
        /// replaces the transaction's StoredValueInfo with the updated account. No lower bound is
        /// applied here: a 3.00 balance and a 5.00 total leave -2.00. Shortfalls are flagged
        /// earlier, in CanRunOffline.
        /// </summary>
        public bool PurchaseOffline(TransactionData transaction)
        {
            bool response = false;
            try
            {
                var balance = this.GetOfflineBalance(transaction.GetStoredValueCardNumber());
                if (balance != null)
                {
                    var total = transaction.GetGrandTotal();
                    logger.Info("Reducing offline balance for this purchase " + balance.Amount.ToString("c") + " - " + total.ToString("c") + " = " + (balance.Amount - total).ToString("c"));
                    balance.Amount -= transaction.GetGrandTotal();
                    balance.LastUpdated = DateTime.Now;
                    repository.UpsertBalance(balance);
                    transaction.StoredValueInfo = balance.ToAccountInfo();
                    response = true;
                }
            }
            catch (Exception ex) { logger.Error(ex, "Unhandled exception has occurred while attempting to update offline balance from purchase"); }
            return response;
        }

        /// <summary>
        /// Rebuilds the queue from the database at start-up. It can first mark rows older than the
        /// max lifetime as abandoned. It then gathers offline card reloads (when offline card sales
        /// are on), offline cash reloads (unconditionally) and offline sales (when offline sales
        /// are on). Finally it links each reload to the transaction that paid for it and resubmits
        /// everything.
        /// </summary>
        private void InitTransactions()
        {
            var pending = new List<DataModel.Transaction>();

            // The default of 0 here turns the abandonment sweep off, whereas
            // GetPendingTransactions reads the same setting with a 30-day default.
            var maxLifetime = configurationService.GetValue(SettingNames.CREDITHANDLER_MAXLIFETIME, 0);
            if (maxLifetime > 0)
            {
                // With a setting of 30, the cutoff is exactly 30 days before now, including the
                // time of day.
                var maxDate = DateTime.Now.AddDays(-maxLifetime);
                var abandoned = repository.MarkAbandonedTransactions(maxDate);
                if (abandoned.Any())
                {
                    logger.Info($"Marking {abandoned.Count} transactions as Failed that have exceeded Max Lifetime");
                }
            }

            if (configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINECREDITCARDSALES, false))
            {
                var reloadCCTransactions = repository.GetOfflineCCReloads();
                if (reloadCCTransactions.Any())
                {
                    logger.Info($"CreditHandlerService InitTransactions - There are {reloadCCTransactions.Count} OfflineReloads (CARD) retrieved from DB for processing");
                    pending.AddRange(reloadCCTransactions);
                }
            }

            var reloadTransactions = repository.GetOfflineReloads();
            if (reloadTransactions.Any())
            {
                logger.Info($"CreditHandlerService InitTransactions - There are {reloadTransactions.Count} OfflineReloads (CASH) retrieved from DB for processing");
                pending.AddRange(reloadTransactions);
            }

            if (configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINESALES, false))
            {
                var nonReloadTransactions = repository.GetOfflineSales();
                if (nonReloadTransactions.Any())
                {
                    logger.Info($"CreditHandlerService InitTransactions - There are {nonReloadTransactions.Count} OfflineReloads (CASH) retrieved from DB for processing");
                    pending.AddRange(nonReloadTransactions);
                }
            }

            if (pending.Any())
            {
                // Everything recovered from storage is flagged Offline, which routes it through
                // the offline branch of GetPendingTransactions with its fixed retry interval.
                pending.ForEach(x => x.Offline = true);
                var loaded = pending.LoadFromData();

                // A reload with a non-zero ReloadTransactionId depends on a separate payment
                // transaction. That transaction is taken from the loaded set first and fetched
                // from the repository only when it is absent.
                var dependentReloads = loaded.Where(x => x.TransactionType == TransactionType.RELOAD && x.ReloadTransactionId != 0).ToList();
                foreach (var reload in dependentReloads)
                {
                    var reloadTransaction = loaded.Where(x => x.Id == reload.ReloadTransactionId).FirstOrDefault();
                    if (reloadTransaction == null)
                    {
                        var rtData = repository.GetReloadTransaction(reload.ReloadTransactionId);
                        if (rtData != null)
                        {
                            reloadTransaction = rtData.LoadFromData();
                            reload.ReloadTransaction = reloadTransaction;
                        }
                        else {
                            logger.Error($"InitTransactions - ID:{reload.Id} Credit Card reload missing dependent transaction - cannot continue");
                            // Without its payment transaction the reload cannot complete, so it is
                            // saved as FAILURE and dropped from loaded. The loop walks
                            // dependentReloads, a separate list, so this removal does not disturb
                            // the iteration.
                            reload.Status = CreditHandlerTransactionStatus.FAILURE;
                            SaveToDB(reload);
                            loaded.Remove(reload);
                            continue;
                        }
                    }
                    else
                    {
                        reload.ReloadTransaction = reloadTransaction;
                    }
                }

                // SubmitTransaction re-saves each item as SUBMITTED and pushes it onto the inbound
                // stack; each item keeps its loaded Id, which SaveToDB passes to the repository
                // upsert.
                loaded.ForEach(x =>
                {
                    SubmitTransaction(x);
                });
            }
        }

        /// <summary>
        /// Supervises the two worker tasks. Every 30 seconds it restarts any task whose status is
        /// no longer Running or WaitingToRun, which covers tasks that faulted, completed or were
        /// cancelled. The first pass starts both because the references are still null.
        /// </summary>
        private void DoWork()
        {
            Task runTask = null;
            Task batchTask = null;

            List<TaskStatus> goodStatuses = new List<TaskStatus> {
                TaskStatus.Running,
                TaskStatus.WaitingToRun };

            while (!cts.IsCancellationRequested)
            {
                if (runTask == null || !goodStatuses.Contains(runTask.Status))
                {
                    if (runTask != null)
                    {
                        logger.Warn("CreditHandler RunTransactions Task is not running, Status:" + (runTask == null ? "NULL" : runTask.Status.ToString()) + ", Restarting Task...");
                    }

                    runTask = Task.Factory.StartNew(() => TransactionProcessor(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
                    logger.Info("CreditHandler RunTransactions Task started");
                }

                if (batchTask == null || !goodStatuses.Contains(batchTask.Status))
                {
                    if (batchTask != null)
                    {
                        logger.Warn("CreditHandler CloseBatch Task is not running, Status:" + (runTask == null ? "NULL" : batchTask.Status.ToString()) + ", Restarting Task...");
                    }

                    batchTask = Task.Factory.StartNew(() => BatchProcessor(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
                    logger.Info("CreditHandler RunTransactions Task started");
                }

                // Waiting on the token's handle rather than sleeping lets Stop end the supervisor
                // immediately.
                cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 0, 30));
            }
        }

        /// <summary>
        /// Every 10 minutes, hands all OPENAUTH transactions to the client's batch call as one
        /// list. It then raises the pending-offline notice if the last processing pass saw offline
        /// items. Exceptions are logged per pass, so one failing batch does not end the loop.
        /// </summary>
        private void BatchProcessor()
        {
            var authorizedTransactions = new List<TransactionData>();

            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // ToList inside the lock takes a snapshot, so the client works on a fixed list
                    // while the processing loop keeps changing the shared one.
                    lock (transactions) authorizedTransactions = transactions.Where(x => x != null && x.Status == CreditHandlerTransactionStatus.OPENAUTH)
                    .ToList();

                    if (authorizedTransactions.Any())
                    {
                        Client.BatchTransactions(authorizedTransactions);
                        logger.Info($"CreditHandler - BatchProcesses - Processed {authorizedTransactions.Count()} batches");
                    }

                    if (pendingProcessingCount > 0)
                    {
                        PendingOfflineTransactions?.Invoke(this, $"There are {pendingProcessingCount} offline transactions pending");
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Close Batches - An unhandled exception has occurred");
                }

                cts.Token.WaitHandle.WaitOne(TimeSpan.FromMinutes(10));
            }
        }

        /// <summary>
        /// Main loop, one pass every 250 ms. Each pass moves one inbound item into the working list
        /// and removes finished items, after updating offline balances and raising failure events.
        /// It then sends every eligible SUBMITTED item to the client. Unlike BatchProcessor it has
        /// no try/catch, so an exception ends the task and DoWork restarts it within 30 seconds.
        /// </summary>
        public void TransactionProcessor()
        {
            var readyItems = new List<TransactionData>();
            List<CreditHandlerTransactionStatus> completedStatuses = new List<CreditHandlerTransactionStatus> {
                CreditHandlerTransactionStatus.FAILURE,
                CreditHandlerTransactionStatus.SUCCESS };

            while (!cts.IsCancellationRequested)
            {
                #region Sales Inbound Processing
                lock (inboundTransactions)
                {
                    // Because one item moves per pass, N submissions take about N × 250 ms to
                    // reach the working list; for example, 8 recovered transactions need about two
                    // seconds.
                    if (inboundTransactions.Count() > 0)
                    {
                        var temp = inboundTransactions.Pop();
                        lock (transactions) transactions.Add(temp);
                    }
                }
                #endregion

                if (transactions.Any())
                {
                    #region Clean Up Processed Transaction
                    var discard = transactions.Where(x => x != null && completedStatuses.Contains(x.Status)).ToList();
                    if (discard.Any())
                    {
                        logger.Info($"{SERVICE_NAME} - TransactionProcessor - There are {discard.Count()} finished transactions that are being removed");
                        discard.ForEach(x =>
                        {
                            logger.Info($"{SERVICE_NAME} - Transaction Id: {x.Id} Type: {x.TransactionType.ToString()}");
                        });

                        // With offline sales enabled, each finished transaction's returned
                        // stored-value balance is written locally before removal, so later offline
                        // lookups start from the processor's figure.
                        if(configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINESALES, false))
                        {
                            discard.ForEach(x=> UpdateOfflineBalance(x));
                        }

                        // Only FAILURE items raise TransactionFailure. The message gives the
                        // listener the attempt count, offline flag, payment type, account,
                        // insufficient-funds flag and stored result text.
                        discard.Where(x => x.Status == CreditHandlerTransactionStatus.FAILURE).ToList()
                            .ForEach(x => TransactionFailure?.Invoke(this, $"Transaction ID: {x.Id} {x.TransactionType.ToString()} Failed, Attempts: {x.NumberOfAttempts}, Offline: {(x.Offline ? "Yes": "No")}, PaymentType: {x.TransactionMethod.ToString()}, AccountId: {x.StoredValueInfo?.AccountId}, Insufficient Funds: {(x.InsufficientFunds ? "Yes" : "No")}, Detail: {x.TransactionResult}"));

                        // Removal comes last, so the balance updates and events still run for
                        // every discarded item.
                        lock (transactions) discard.ForEach(x => transactions.Remove(x));
                    }
                    #endregion

                    // As a side effect, GetPendingTransactions marks ineligible items FAILURE and
                    // saves them; those items are discarded on a later pass.
                    readyItems = GetPendingTransactions();
                    if (readyItems.Any())
                    {
                        logger.Info($"{SERVICE_NAME} - TransactionProcessor - There are {transactions.Count()} submitted transactions that are pending processing");
                        // Counts only the offline items among the ready ones; BatchProcessor
                        // reports this figure.
                        pendingProcessingCount = readyItems.Where(x => x.Offline == true).Count();
                        readyItems.ForEach(x =>
                        {
                            logger.Info($"{SERVICE_NAME} - Transaction Id: {x.Id} Type: {x.TransactionType.ToString()}");
                        });
                        readyItems.ForEach(x =>
                        {
                            // Items are handed over one at a time on this thread, oldest first.
                            // Until a call returns, the remaining items and the next pass wait.
                            Client.ProcessTransaction(x);
                        });
                    }
                }

                cts.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(250));
            }
        }

        /// <summary>
        /// Sets SUBMITTED before saving so the stored row shows the queued state, and adopts the id
        /// returned by SaveToDB so later saves target the same row. Only then is the item made
        /// visible to the processing loop. If saving throws, SaveToDB returns the previous Id,
        /// which is 0 for a new item, and the item is still queued.
        /// </summary>
        public void SubmitTransaction(TransactionData transaction)
        {
            transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
            transaction.Id = SaveToDB(transaction);
            lock (inboundTransactions) inboundTransactions.Push(transaction);
        }
        /// <summary>
        /// This query and the capability queries below forward straight to Client and throw if it
        /// is still null.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            return Client.IsBarcodePayment(barcode);
        }
        public bool HasBarcodePayment()
        {
            return Client.HasBarcodePayment();
        }
        public bool HasPromotionCodes()
        {
            return Client.HasPromotionCodes();
        }
        public bool HasFingerprint()
        {
            return Client.HasFingerprint();
        }
        public bool HasNFC()
        {
            return Client.HasNFC();
        }
        public void GetCardDataType(CardData cardData)
        {
            Client.GetCardDataType(cardData);
        }
        /// <summary>
        /// For one specific client type, the count comes from the attached terminal device instead
        /// of the in-memory list. Otherwise GetPendingTransactions runs in full, including its side
        /// effect of marking expired or over-limit items FAILURE and saving them.
        /// </summary>
        public int GetPendingTransactionsCount() 
        {
            if(Client is CastlesPay)
            {
                return deviceService.GetDevice<ICastlesTerminal>().PendingTransactions;
            }
            return GetPendingTransactions().Count();
        }

        /// <summary>
        /// Selects SUBMITTED transactions, oldest first, that may be attempted now, and fails those
        /// that have run out of attempts or lifetime. Defaults are 3000 attempts (0 means
        /// unlimited), a 30-day lifetime (0 turns it off) and 300 seconds between offline retries.
        /// Items are failed and saved inside the lock, so additions and removals by the loops wait
        /// meanwhile.
        /// </summary>
        private List<TransactionData> GetPendingTransactions()
        {
            var readyItems = new List<TransactionData>();

            var maxAttempts = configurationService.GetValue(SettingNames.CREDITHANDLER_MAXNUMBEROFATTEMPTS, 3000);
            var maxLifetime = configurationService.GetValue(SettingNames.CREDITHANDLER_MAXLIFETIME, 30);
            var retryIntervalSeconds = configurationService.GetValue(SettingNames.CREDITHANDLER_RETRYINTERVALSECONDS, 300);

            lock (transactions)
            foreach (var transaction in transactions.Where(x => x.Status == CreditHandlerTransactionStatus.SUBMITTED)
                .OrderBy(x => x.TransactionDate))
            {
                // The comparison is inclusive: with the default of 3000, an item that has made
                // exactly 3000 attempts is still eligible and fails only at 3001.
                if (maxAttempts == 0 || transaction.NumberOfAttempts <= maxAttempts)
                {
                    if(maxLifetime > 0)
                    {
                        if(transaction.TransactionDate < DateTime.Now.AddDays(-maxLifetime))
                        {
                            logger.Error($"{SERVICE_NAME} - Transaction Id: {transaction.Id} has exceeded MaxLifetime and is not eligible to be attempted again {transaction.Offline}");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            SaveToDB(transaction);
                            continue;
                        }
                    }

                    if (!transaction.Offline)   //Not Offline
                    {
                        // Online back-off grows by one second per attempt: after 4 attempts, the
                        // item is ready once 4 seconds have passed since LastAttempt. An item
                        // whose LastAttempt lies far in the past is ready at once.
                        if (transaction.LastAttempt.AddSeconds(transaction.NumberOfAttempts) < DateTime.Now)
                        {
                            readyItems.Add(transaction);
                        }
                    }
                    else if (transaction.Offline)  //Running Offline
                   {
                        // Balance inquiries cannot be answered offline, so they are failed and
                        // saved. They also never qualify below, since only RELOAD and PURCHASE are
                        // added.
                        if (transaction.TransactionType == TransactionType.BALANCEINQUIRY)
                        {
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            SaveToDB(transaction);
                            logger.Info("Credit Handler Service - Transaction Processor - Removing Offline Balance Inquiry");
                        }

                        // Offline items use the fixed interval instead: with the default of 300,
                        // an item last tried at 10:00:00 becomes ready after 10:05:00.
                        if (transaction.LastAttempt.AddSeconds(retryIntervalSeconds) < DateTime.Now)
                        {
                            // Reloads are added without further checks, so balance top-ups are
                            // sent alongside, and in date order with, the purchases that may
                            // depend on them.
                            if (transaction.TransactionType == TransactionType.RELOAD)
                            {
                                readyItems.Add(transaction);
                            }
                            else if (transaction.TransactionType == TransactionType.PURCHASE)
                            {
                                if (!string.IsNullOrEmpty(transaction.GetStoredValueCardNumber()))
                                {
                                    //Check lower stack for other transactions hitting the account before processing.
                                    //If there is a reload, make sure it has been processed before adding the credit transaction.
                                    //If there isn list doesn't contain stragglers on the account then we can add
                                    if (!transactions.ToList().Where(x => x.TransactionType == TransactionType.RELOAD &&
                                    x.GetStoredValueCardNumber() == transaction.GetStoredValueCardNumber() && 
                                    x.ReloadTransactionId != transaction.Id).Any())
                                    {
                                        logger.Warn($"{SERVICE_NAME} - Transaction Id: {transaction.Id} - no pending reloads in queue, safe to add");
                                        readyItems.Add(transaction);
                                    }
                                }
                                else if(Client.HasOfflineCC())
                                {
                                    logger.Info($"{SERVICE_NAME} - Transaction Id: {transaction.Id} - offline credit card transaction processing is enabled, safe to add");
                                    readyItems.Add(transaction);
                                }
                                else
                                {
                                    logger.Info("Credit Handler Service - Transaction Processor - Removing Credit transaction marked as offline");
                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    SaveToDB(transaction);
                                }
                            }
                        }
                    }
                    else
                    {
                        logger.Error($"{SERVICE_NAME} - Transaction Id: {transaction.Id} is not eligible to be attempted again Offline: {transaction.Offline}");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        SaveToDB(transaction);
                    }
                }
                else
                {
                    logger.Error($"{SERVICE_NAME} - Transaction Id: {transaction.Id} has exceeded max number of retries. (Num# {transaction.NumberOfAttempts} Max# {maxAttempts})");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    SaveToDB(transaction);
                }
            }
            return readyItems;
        }

        /// <summary>
        /// Decides whether a transaction may be queued offline, resetting InsufficientFunds and
        /// then possibly setting it. Without a credit card swipe, purchases qualify when offline
        /// sales are enabled, even if funds are short (the flag is set instead), and cash reloads
        /// qualify. With a credit card swipe, purchases and MSR reloads qualify when both the
        /// client and the setting allow offline cards. Every other case returns false.
        /// </summary>
        public bool CanRunOffline(TransactionData transaction)
        {
            var response = false;
            transaction.InsufficientFunds = false;
            bool enableGiftCards = configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINESALES, false);
            bool enableCreditCards = configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINECREDITCARDSALES, false);

            if (!transaction.CardSwipes.Where(x=>x.CardType == CardType.CreditCard).Any())
            {
                // The single & evaluates both operands, but with two bools the outcome is the same
                // as &&.
                if (transaction.TransactionType == TransactionType.PURCHASE & enableGiftCards)
                {
                    // GetOfflineBalance may create a default-balance record for a card it has not
                    // seen. For example, a balance of 4.00 against a 6.50 total sets
                    // InsufficientFunds but still returns true.
                    var balance = this.GetOfflineBalance(transaction.GetStoredValueCardNumber());
                    if(balance == null || balance.Amount < transaction.GetGrandTotal())
                    {
                        transaction.InsufficientFunds = true;
                    }
                    response = true;
                }
                else if(transaction.TransactionType == TransactionType.RELOAD && transaction.TransactionMethod == TransactionMethod.CASH)
                {
                    response = true;
                }
            }
            else if(Client.HasOfflineCC() & enableCreditCards)
            {
                if (transaction.TransactionType == TransactionType.PURCHASE)
                {
                    response = true;
                }
                else if (transaction.TransactionType == TransactionType.RELOAD && transaction.TransactionMethod == TransactionMethod.MSR)
                {
                    response = true;
                }
            }
            
            return response;
        }

        public string GetStoredValueName()
        {
            return Client.StoredValueName;
        }
        /// <summary>
        /// Each On* method raises its event and returns the same message, so the caller can pass it
        /// on, for example as result text.
        /// </summary>
        public string OnAuthorizationFailure(string errorMessage)
        {
            AuthorizationFailure?.Invoke(this, errorMessage);
            return errorMessage;
        }
        public string OnClientFailure(string errorMessage)
        {
            ClientFailure?.Invoke(this, errorMessage);
            return errorMessage;
        }
        /// <summary>
        /// The parameter shadows the field of the same name, so the message uses the caller's
        /// count, not the one tracked by TransactionProcessor.
        /// </summary>
        public string OnPendingOfflineTransactions(int pendingProcessingCount)
        {
            var message =  $"There are {pendingProcessingCount} offline transactions pending";
            PendingOfflineTransactions?.Invoke(this, message);
            return message;
        }
        public void ReverseTransaction(string message)
        {
            TransactionReversed?.Invoke(this, message);
        }

        /// <summary>
        /// Serialises the transaction into a repository Transaction entity, upserts it and returns
        /// the id the repository reports. On any exception the error is logged and the existing Id
        /// is returned, so callers such as SubmitTransaction keep their previous value.
        /// </summary>
        public int SaveToDB(TransactionData transaction)
        {
            var response = transaction.Id;
            try
            {
                #region Serialize Objects to XML
                var writer = new StringWriter();
                var xmlWriterSettings = new XmlWriterSettings()
                {
                    OmitXmlDeclaration = true
                };
                using (var xmlWriter = XmlWriter.Create(writer, xmlWriterSettings))
                {
                    xs.Serialize(xmlWriter, transaction.Sale);
                }
                var saleString = writer.ToString();

                var storedValueInfo = string.Empty;
                if (transaction.StoredValueInfo != null)
                {
                    storedValueInfo = Newtonsoft.Json.JsonConvert.SerializeObject(transaction.StoredValueInfo);
                }
                
                writer = new StringWriter();
                using (var xmlWriter = XmlWriter.Create(writer, xmlWriterSettings))
                {
                    // ToList gives xcs the List<CardData> it was constructed for.
                    xcs.Serialize(xmlWriter, transaction.CardSwipes.ToList());
                }
                var cardSwipeString = writer.ToString();
                #endregion

                var barcode = transaction.Barcode;
                var token = transaction.Token;

                // Once a transaction reaches SUCCESS, FAILURE or CLOSEBATCH, the stored row keeps
                // no card numbers: swipes are written as an empty list, and a non-empty barcode or
                // token becomes the redaction marker. Only the persisted copy changes; the
                // in-memory transaction still holds the values.
                if (new List<CreditHandlerTransactionStatus>() { CreditHandlerTransactionStatus.SUCCESS, CreditHandlerTransactionStatus.FAILURE, CreditHandlerTransactionStatus.CLOSEBATCH }.Contains(transaction.Status))
                {
                    #region Remove PAN
                    writer = new StringWriter();
                    using (var xmlWriter = XmlWriter.Create(writer, xmlWriterSettings))
                    {
                        xcs.Serialize(xmlWriter, new List<CardData>());
                    }
                    cardSwipeString = writer.ToString();
                    #endregion

                    if (!string.IsNullOrEmpty(barcode)) { barcode = "***REDACTED***"; }
                    if (!string.IsNullOrEmpty(token)) { token = "***REDACTED***"; }
                }

                var entity = new Transaction()
                {
                    Id = transaction.Id,
                    TransactionId = transaction.TransactionId,
                    TransactionId2 = transaction.TransactionId2,
                    NumberOfAttempts = transaction.NumberOfAttempts,
                    ReloadAmount = transaction.ReloadAmount,
                    ReloadTransactionId = transaction.ReloadTransactionId,
                    TransactionDate = transaction.TransactionDate,
                    TransactionMethod = transaction.TransactionMethod.ToString(),
                    TransactionType = transaction.TransactionType.ToString(),
                    Status = transaction.Status.ToString(),
                    SaleData = saleString,
                    CardSwipeData = cardSwipeString,
                    StoredValueInfo = storedValueInfo,
                    Barcode = barcode,
                    Token = token,
                    TransactionData = transaction.TransactionRequest,
                    TransactionResult = transaction.TransactionResult,
                    Offline = transaction.Offline,
                    InsufficientFunds = transaction.InsufficientFunds,
                    LastAttempt = transaction.LastAttempt
                };
                response = repository.UpsertTransaction(entity);
            }
            catch (Exception ex) { logger.Error(ex, CommonValues.UNHANDLED_EXCEPTION_MSG); }
            return response;
        }

        /// <summary>
        /// Marks the start of a processing attempt. PROCESSING takes the item out of
        /// GetPendingTransactions' SUBMITTED selection. The raised count and new LastAttempt drive
        /// the online back-off and the max-attempt check if the item returns to SUBMITTED.
        /// </summary>
        public void NewAttempt(TransactionData transaction)
        {
            transaction.Status = CreditHandlerTransactionStatus.PROCESSING;
            transaction.NumberOfAttempts++;
            transaction.LastAttempt = DateTime.Now;
            SaveToDB(transaction);
        }
        /// <summary>
        /// Copies the transaction's TransactionId, and BadgeNum when present, onto the Sale before
        /// upserting it, so the stored sale refers to the same transaction id. A null Sale is only
        /// logged as a warning.
        /// </summary>
        public void SaveSalesToDB(TransactionData transaction)
        {
            try
            {
                if (transaction.Sale != null)
                {                    
                    if (transaction.Sale.TransactionId != transaction.TransactionId)
                    {
                        transaction.Sale.TransactionId = transaction.TransactionId;
                    }

                    if (transaction.BadgeNum != null)
                    {
                        transaction.Sale.BadgeNum = transaction.BadgeNum;
                    }

                    repository.UpsertSale(transaction.Sale);
                    logger.Info($"SaveSalesToDB - SaleID#: {transaction.Sale.Id} TransID#: {transaction.TransactionId} saved to DB");
                }
                else
                {
                    logger.Warn($"SaveSalesToDB - TransID#: {transaction.TransactionId} does not have a Sales record entered to save");
                }
            }
            catch (Exception ex) { logger.Error(ex, "SaveSalesToDB - An unhandled exception has occurred"); }
        }
        /// <summary>
        /// Writes a reload record: the CASH method maps to the cash payment type and every other
        /// method to credit. For credit, the payment transaction named by ReloadTransactionId is
        /// loaded, and its TransactionId is stored as the payment reference, or its status text
        /// when that id is null.
        /// </summary>
        public void SaveReloadToDB(TransactionData transaction)
        {
            try
            {
                var reload = new Reload()
                {
                    TransactionId = transaction.TransactionId,
                    TransactionDate = transaction.TransactionDate,
                    ReloadAmount = transaction.ReloadAmount,
                    PaymentTypeId = transaction.TransactionMethod == TransactionMethod.CASH ? PaymentTypes.CASH : PaymentTypes.CREDIT
                };
                
                if(reload.PaymentTypeId == PaymentTypes.CREDIT)
                {
                    var paymentTransaction = repository.GetReloadTransaction(transaction.ReloadTransactionId);
                    if(paymentTransaction != null)
                    {
                        reload.PaymentTransactionId = paymentTransaction.TransactionId ?? paymentTransaction.Status.ToString();
                    }
                }

                repository.UpsertReload(reload);
                logger.Info($"SaveReloadToDB - SaleID#: {transaction.TransactionId} TransID#: {transaction.TransactionId} saved to DB");
            }
            catch (Exception ex) { logger.Error(ex, "SaveReloadToDB - An unhandled exception has occurred"); }
        }
    }
}
