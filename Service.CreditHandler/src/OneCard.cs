/*
 * Routes payment transactions either to a stored-value web API or to the injected heartland
 * handler, and runs the stored-value purchase and balance inquiry calls itself. ProcessTransaction
 * records an attempt, classifies swipes through heartland, then picks a path by transaction type,
 * the stored-value check and the grand total. Each stored-value call gets a session id from
 * GetSessionId, which caches it for sessionIdTimeoutMinutes. It then posts a preinit request for a
 * per-transaction id before the real request. GetClientRequest builds every request on one lazily
 * created HttpClient, and results are written onto the TransactionData and persisted through
 * creditHandlerService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using DataModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;

namespace Service.CreditHandler
{
    public class OneCard : ICreditHandlerClient
    {
        /// <summary>
        /// Receives the attempt, sales record and history record for every transaction this class
        /// handles itself.
        /// </summary>
        private ICreditHandlerService creditHandlerService;
        private IConfigurationService configurationService;
        /// <summary>
        /// Handles all non-stored-value work: card type detection, credit sales and credit
        /// reversals.
        /// </summary>
        private Heartland heartland;

        #region Member Variables

        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays null until the first GetClientRequest call creates it, then is reused for every
        /// later request, so a request must be built before anything is sent.
        /// </summary>
        private HttpClient client;
        /// <summary>
        /// Starts at construction time, but the first GetSessionId still logs in because
        /// cachedSessionId is null; after a login it holds the login time plus
        /// sessionIdTimeoutMinutes.
        /// </summary>
        private DateTime sessionIdExpiration = DateTime.Now;
        /// <summary>
        /// Used both for the local cache expiry and as ExpiredInMinutes in the login body, so the
        /// cached id is dropped after the same span the session was requested for.
        /// </summary>
        private const int sessionIdTimeoutMinutes = 60;
        /// <summary>
        /// Last session id from a successful login; a later failed login leaves it unchanged.
        /// </summary>
        private string cachedSessionId;

        #endregion

        #region Member Properties

        public string StoredValueName { get; private set; }

        #endregion

        #region Public Functions

        public OneCard(ICreditHandlerService creditHandlerService, Heartland heartland, IConfigurationService configurationService)
        {
            this.heartland = heartland;
            this.configurationService = configurationService;
            StoredValueName = "OneCard";
            this.creditHandlerService = creditHandlerService;
        }

        /// <summary>
        /// Batching is a no-op; each transaction is handled on its own through ProcessTransaction.
        /// </summary>
        public void BatchTransactions(List<TransactionData> transactions) { return; }

        /// <summary>
        /// Barcode payment is not supported, so no barcode is ever recognised as a payment.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            return false;
        }

        public bool HasBarcodePayment()
        {
            return false;
        }

        /// <summary>
        /// ProcessTransaction calls this on every swipe before IsStoredValue decides between the
        /// stored-value API and heartland.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            heartland.GetCardDataType(cardData);
        }

        /// <summary>
        /// Records the attempt first, then dispatches by type. Every branch handled in this class
        /// ends in SaveToDB; credit sales and reversals are left to heartland, and this method sets
        /// no status for them.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            creditHandlerService.NewAttempt(transaction);

            switch (transaction.TransactionType)
            {
                case TransactionType.PURCHASE:

                    // Swipes must be classified before IsStoredValue can choose between the
                    // stored-value API and a credit sale.
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    // Stored value is checked before the amount, so a stored-value purchase goes
                    // to Purchase even when the grand total is zero.
                    if (transaction.IsStoredValue())
                    {
                        Purchase(transaction);
                    }
                    else if (transaction.GetGrandTotal() > 0)
                    {
                        // A non-stored-value purchase with a positive total, e.g. 4.50, is charged
                        // by heartland; nothing here sets its status or saves it.
                        heartland.CreditSale(transaction);
                    }
                    else
                    {
                        // -- Here we are going to generate a timestamp to act like the transaction ID
                        transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                        // A zero total never reaches a processor. The id is whole Unix seconds, so
                        // its resolution is one second.
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                        // -- Make sure this transaction doesn't save to sales or produce an audit log entry.  But we do want it saved to the transaction history.
                        if (transaction.ReloadAmount == 0)
                        {
                            // Only a purchase with ReloadAmount 0 goes to SaveSalesToDB; a
                            // zero-total purchase carrying a reload amount stays out of sales but
                            // still reaches SaveToDB below.
                            creditHandlerService.SaveSalesToDB(transaction);
                        }
                        creditHandlerService.SaveToDB(transaction);
                    }
                    break;

                case TransactionType.INQUIRY:

                    // Swipes are not classified for inquiries, so Inquiry only finds a
                    // stored-value card if CardType was already set on the swipe.
                    Inquiry(transaction);
                    break;

                case TransactionType.REFUND:

                    // -- This will handle return/refund only for CreditCard Types
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    // Stored-value refunds are saved as failures with no API call; only
                    // non-stored-value refunds go on to heartland.CreditReversal.
                    if (transaction.IsStoredValue())
                    {
                        logger.Error("OneCard - Transaction Type: " + transaction.TransactionType.ToString() + " - is not supported for OneCard");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    }
                    else
                    {
                        heartland.CreditReversal(transaction);
                    }
                    break;

                default:

                    // Any other type is recorded as a failure without any external call.
                    logger.Error("OneCard - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;
            }
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Builds a request against the configured base URL with the DevKey and JSON Accept
        /// headers, creating the shared client on the first call. If any step throws, e.g. a
        /// malformed URL, the error is logged and null is returned. The caller's next step, setting
        /// Content, then throws and lands in that caller's catch block.
        /// </summary>
        public HttpRequestMessage GetClientRequest(HttpMethod method, String action)
        {
            HttpRequestMessage requestMessage = null;

            string url = configurationService.GetValue(SettingNames.CREDITHANDLER_ONECARD_URL);

            try
            {
                if (client == null)
                {
                    // -- Here we are explicitly setting the protocol Tls12 since the .net specification does not default to it.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // -- Default values from network IT team
                    ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                    // The ServicePointManager settings above are process-wide and are applied only
                    // once, when the shared client is first created.
                    client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });
                }

                // Guarantees a slash between base and action: a base ending in "…/api" would
                // otherwise give "…/apioperator/login".
                if (!url.EndsWith("/"))
                {
                    url += "/";
                }
                
                var uri = new Uri(url + action);

                requestMessage = new HttpRequestMessage(method, uri);
                // Headers are added to each request rather than to the client, so a changed DevKey
                // setting takes effect on the next request without recreating the client.
                requestMessage.Headers.Add("DevKey", configurationService.GetValue(SettingNames.CREDITHANDLER_ONECARD_DEVKEY));
                requestMessage.Headers.Add("Accept", "application/json");

                // Pooled connections to this host live at most one minute. Together with the
                // one-minute DNS refresh above, this makes the long-lived client reconnect and
                // re-resolve the host regularly.
                ServicePointManager.FindServicePoint(uri).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception occurred while creating a UsConnect request for " + url + " on action:" + action);
            }

            return requestMessage;
        }
        
        /// <summary>
        /// Returns the cached id while it is set and unexpired; otherwise it logs in and caches the
        /// new id. For example, a login at 10:00 is reused until 11:00, and the first call after
        /// that logs in again. Returns null when the login is refused or throws, and Purchase and
        /// Inquiry treat null as a failure.
        /// </summary>
        public string GetSessionId()
        {
            string sessionId = null;

            try
            {
                if (string.IsNullOrEmpty(cachedSessionId) || this.sessionIdExpiration < DateTime.Now)
                {
                    // If the builder returned null, setting Content below throws and is logged by
                    // the catch at the end.
                    var request = GetClientRequest(HttpMethod.Post, "operator/login");

                    // Credentials come from configuration on every login, so changed settings
                    // apply at the next expiry.
                    var login = new LoginDTO()
                    {
                        OperatorID = configurationService.GetValue(SettingNames.CREDITHANDLER_ONECARD_OPERATORID),
                        OriginID = configurationService.GetValue(SettingNames.CREDITHANDLER_ONECARD_ORIGINID, 0),
                        PIN = configurationService.GetValue(SettingNames.CREDITHANDLER_ONECARD_PIN),
                        TerminalID = configurationService.GetValue(SettingNames.CREDITHANDLER_ONECARD_TERMINALID),
                        TerminalType = (int)TerminalType.THIRD_PARTY,  // -- Android Kiosk
                        ExpiredInMinutes = sessionIdTimeoutMinutes
                    };

                    request.Content = new StringContent(JsonConvert.SerializeObject(login), Encoding.UTF8, "application/json");

                    var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    // Blocks the calling thread until the whole response is read; every network
                    // call in this class works this way.
                    task.Wait();

                    var response = task.Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var readContentTask = response.Content.ReadAsStringAsync();
                        readContentTask.Wait();

                        var json = JObject.Parse(readContentTask.Result);

                        // The id is read from the "Result" property. If the property is missing,
                        // null is cached and returned, and the next call logs in again.
                        cachedSessionId = sessionId = (string)json["Result"];

                        // Expiry is counted from when the login response arrives.
                        sessionIdExpiration = DateTime.Now.AddMinutes(sessionIdTimeoutMinutes);
                    }
                }
                else
                {
                    sessionId = cachedSessionId;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception occurred while attempting to login to OneCard");
            }

            return sessionId;
        }
        
        /// <summary>
        /// Charges a stored-value account in two calls: transactions/preinit obtains a
        /// OneCardTransID for the session, then vendmoney/process debits the account with that id.
        /// Each failed check along the way logs, marks the transaction FAILURE and saves it to
        /// history; only a passing debit also goes to SaveSalesToDB.
        /// </summary>
        public void Purchase(TransactionData transaction)
        {
            try
            {
                var sessionId = GetSessionId();
                if (!string.IsNullOrEmpty(sessionId))
                {
                    // The first swipe with CardType STORED_VALUE supplies the account; other
                    // swipes are ignored here.
                    if (transaction.CardSwipes != null && transaction.CardSwipes.Where(x => x.CardType == CardType.STORED_VALUE).Any())
                    {
                        // Track2Masked is sent unchanged as the AccountID with AccountType RAW.
                        var accountId = transaction.CardSwipes.Where(x => x.CardType == CardType.STORED_VALUE).FirstOrDefault().Track2Masked;
                        if (!string.IsNullOrEmpty(accountId))
                        {
                            var request = GetClientRequest(HttpMethod.Post, "transactions/preinit");

                            var preInit = new PreInitDTO();
                            preInit.SessionID = sessionId;
                            preInit.TranDateTime = DateTime.Now;

                            var jsonSerializerSettings = new JsonSerializerSettings();
                            // Dates are sent in local time as year-month-day hour:minute:second,
                            // with no offset or fractional seconds; the same settings are reused
                            // for the vend request.
                            jsonSerializerSettings.DateFormatString = "yyyy-MM-dd HH:mm:ss";

                            var json = JsonConvert.SerializeObject(preInit, jsonSerializerSettings);

                            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                            var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            task.Wait();

                            var response = task.Result;
                            string oneCardTransId = null;
                            if (response.IsSuccessStatusCode)
                            {
                                var readContentTask = response.Content.ReadAsStringAsync();
                                readContentTask.Wait();
                                // A successful preinit whose body lacks OneCardTransID takes the
                                // failure branch below, the same as a refused preinit.
                                oneCardTransId = (string)JObject.Parse(readContentTask.Result)["OneCardTransID"];
                                if (!string.IsNullOrEmpty(oneCardTransId))
                                {
                                    var purchaseRequest = GetClientRequest(HttpMethod.Post, "transactions/onecard/vendmoney/process");

                                    var vendMoney = new VendMoneyDTO();
                                    vendMoney.SessionID = sessionId;
                                    vendMoney.CustomerNumber = 0;
                                    vendMoney.AccountID = accountId;
                                    vendMoney.AccountType = (int)AccountType.RAW;
                                    vendMoney.TranType = ((int)TranType.VEND_MONEY).ToString();   // -- Sale / Purchase
                                    vendMoney.ProcessingType = "OneCardOnly";
                                    // The id from preinit is sent back with the debit, so a new
                                    // preinit is made for every purchase.
                                    vendMoney.OneCardTransID = oneCardTransId;
                                    vendMoney.BillType = 0;
                                    // The debit amount is Sale.GrandTotal, not the GetGrandTotal
                                    // value ProcessTransaction used to route the purchase.
                                    vendMoney.Amount = transaction.Sale.GrandTotal;
                                    vendMoney.Units = 0;
                                    vendMoney.UnitMode = false;
                                    vendMoney.TranDateTime = DateTime.Now;
                                    vendMoney.IsAsync = false;
                                    vendMoney.CardEntry = (int)CardEntryType.SWIPE;    // -- FSwipe

                                    json = JsonConvert.SerializeObject(vendMoney, jsonSerializerSettings);
                                    // The exact JSON is stored on the transaction before sending,
                                    // so it is present on the failure paths too.
                                    transaction.TransactionRequest = json;
                                    
                                    purchaseRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

                                    var purchaseTask = client.SendAsync(purchaseRequest, HttpCompletionOption.ResponseContentRead);
                                    purchaseTask.Wait();

                                    var purchaseHttpResponse = purchaseTask.Result;

                                    // Status code, reason phrase and response summary are appended
                                    // whether or not the call succeeded; the raw body is appended
                                    // only when it deserializes with a Result.
                                    transaction.TransactionResult += String.Format("({0} {1})  {2} ", purchaseTask.Result.StatusCode, purchaseTask.Result.ReasonPhrase, purchaseTask.Result.ToString());

                                    if (purchaseHttpResponse.IsSuccessStatusCode)
                                    {
                                        var readPurchaseTask = purchaseHttpResponse.Content.ReadAsStringAsync();
                                        readPurchaseTask.Wait();

                                        var purchaseResponse = JsonConvert.DeserializeObject<ResponseDTO>(readPurchaseTask.Result);
                                        // A body without a Result is a failure; with a Result
                                        // present, TransactionPass alone decides success.
                                        if (purchaseResponse?.Result != null)
                                        {
                                            transaction.TransactionResult += readPurchaseTask.Result;
                                            if (purchaseResponse.Result.TransactionPass)
                                            {
                                                transaction.TransactionId = purchaseResponse.OneCardTransID;
                                                // Balance takes BalancePlusCredit, the figure logged
                                                // as the available balance; BalanceNoCredit is only
                                                // logged.
                                                transaction.StoredValueInfo = new AccountInfo()
                                                {
                                                    AccountId = purchaseResponse.StandardAccountID,
                                                    Balance = purchaseResponse.Result.BalancePlusCredit,
                                                    Attributes = new Dictionary<string, string>()
                                                };

                                                logger.Info("StoredValuePurchase Success: AccountId: " + purchaseResponse.StandardAccountID + 
                                                    " New Available Balance: " + purchaseResponse.Result.BalancePlusCredit.ToString("c") + 
                                                    "  New Balance: " + purchaseResponse.Result.BalanceNoCredit.ToString("c"));

                                                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                                // Only a passing debit is recorded as a sale; the
                                                // history save after this block is shared with the
                                                // declined case.
                                                creditHandlerService.SaveSalesToDB(transaction);
                                            }
                                            else
                                            {
                                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                            }
                                            creditHandlerService.SaveToDB(transaction);
                                        }
                                        else
                                        {
                                            logger.Error("OneCard - VendMoney VendMoney TransactionPass = false");
                                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                            creditHandlerService.SaveToDB(transaction);
                                        }
                                    }
                                    else
                                    {
                                        logger.Error("OneCard - VendMoney PreInit Failure: OneCardTransId is empty");
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                }
                                else
                                {
                                    logger.Error("OneCard - VendMoney PreInit Failure: OneCardTransId is empty");
                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    creditHandlerService.SaveToDB(transaction);
                                }
                            }
                            else
                            {
                                logger.Error("OneCard - VendMoney PreInit Failure: Unable to get OneCardTransId");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                        }
                        else
                        {
                            logger.Error("OneCard - VendMoney Failure: Missing or invalid StoredValue Track2");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            creditHandlerService.SaveToDB(transaction);
                        }
                    }
                    else
                    {
                        logger.Error("OneCard - VendMoney Failure: Missing or invalid StoredValue CardSwipe");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
                else
                {
                    logger.Error("OneCard - VendMoney Failure: Missing or invalid SessionId");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the blocking calls, JSON parsing or a null request end here, and
                // the transaction is saved as a failure with a note in TransactionResult.
                logger.Error(ex, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");

                transaction.TransactionResult += "Error - An unhandled exception has occurred while attempting a Loyalty Purchase";
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Reads a stored-value balance through the same session, preinit and process sequence as
        /// Purchase, with amount 0 and TranType INQUIRY. A passing inquiry fills StoredValueInfo
        /// and is marked SUCCESS. Unlike Purchase, nothing goes to SaveSalesToDB, and every outcome
        /// is saved through SaveToDB.
        /// </summary>
        public void Inquiry(TransactionData transaction)
        {
            try
            {
                var sessionId = GetSessionId();
                if (!string.IsNullOrEmpty(sessionId))
                {
                    if (transaction.CardSwipes != null && transaction.CardSwipes.Where(x => x.CardType == CardType.STORED_VALUE).Any())
                    {
                        var accountId = transaction.CardSwipes.Where(x => x.CardType == CardType.STORED_VALUE).FirstOrDefault().Track2Masked;
                        if (!string.IsNullOrEmpty(accountId))
                        {
                            var request = GetClientRequest(HttpMethod.Post, "transactions/preinit");

                            var preInit = new PreInitDTO();
                            preInit.SessionID = sessionId;
                            preInit.TranDateTime = DateTime.Now;

                            var jsonSerializerSettings = new JsonSerializerSettings();
                            jsonSerializerSettings.DateFormatString = "yyyy-MM-dd HH:mm:ss";

                            var json = JsonConvert.SerializeObject(preInit, jsonSerializerSettings);

                            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                            var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                            task.Wait();

                            var response = task.Result;
                            string oneCardTransId = null;
                            if (response.IsSuccessStatusCode)
                            {
                                var readContentTask = response.Content.ReadAsStringAsync();
                                readContentTask.Wait();
                                oneCardTransId = (string)JObject.Parse(readContentTask.Result)["OneCardTransID"];
                                if (!string.IsNullOrEmpty(oneCardTransId))
                                {
                                    // Uses its own process endpoint but the same session id and
                                    // the preinit id just obtained.
                                    var inquiryRequest = GetClientRequest(HttpMethod.Post, "transactions/onecard/inquiry/process");

                                    var inquiry = new InquiryDTO();
                                    inquiry.SessionID = sessionId;
                                    inquiry.CustomerNumber = 0;
                                    inquiry.AccountID = accountId;
                                    inquiry.AccountType = (int)AccountType.RAW;
                                    inquiry.TranType = ((int)TranType.INQUIRY).ToString();   // -- Inquiry
                                    inquiry.BillType = 0;
                                    // The amount is zero because only the balance is being asked
                                    // for.
                                    inquiry.Amount = 0.0M;
                                    inquiry.TranDateTime = DateTime.Now;
                                    inquiry.SpField = 11;   // -- Display Messages
                                    inquiry.IsAsync = false;
                                    inquiry.OneCardTransID = oneCardTransId;
                                    inquiry.ReturnPicture = false;
                                    inquiry.CardEntry = (int)CardEntryType.SWIPE;    // -- Fswipe

                                    json = JsonConvert.SerializeObject(inquiry, jsonSerializerSettings);
                                    // As in Purchase, the request JSON is stored on the
                                    // transaction before sending.
                                    transaction.TransactionRequest = json;

                                    inquiryRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

                                    var inquiryTask = client.SendAsync(inquiryRequest, HttpCompletionOption.ResponseContentRead);
                                    inquiryTask.Wait();

                                    var inquiryHttpResponse = inquiryTask.Result;

                                    transaction.TransactionResult += String.Format("({0} {1}) {2} ", inquiryTask.Result.StatusCode, inquiryTask.Result.ReasonPhrase, inquiryTask.Result.ToString());

                                    if (inquiryHttpResponse.IsSuccessStatusCode)
                                    {
                                        var readInquiryTask = inquiryHttpResponse.Content.ReadAsStringAsync();
                                        readInquiryTask.Wait();

                                        var inquiryResponse = JsonConvert.DeserializeObject<ResponseDTO>(readInquiryTask.Result);
                                        if (inquiryResponse?.Result != null)
                                        {
                                            transaction.TransactionResult += readInquiryTask.Result;
                                            // On success StoredValueInfo carries the balance back
                                            // to the caller; a declined inquiry leaves any
                                            // existing StoredValueInfo untouched.
                                            if (inquiryResponse.Result.TransactionPass)
                                            {
                                                transaction.TransactionId = inquiryResponse.OneCardTransID;
                                                transaction.StoredValueInfo = new AccountInfo()
                                                {
                                                    AccountId = inquiryResponse.StandardAccountID,
                                                    Balance = inquiryResponse.Result.BalancePlusCredit,
                                                    Attributes = new Dictionary<string, string>()
                                                };

                                                logger.Info("StoredValueInquiry Success: AccountId: " + inquiryResponse.StandardAccountID +
                                                    " New Available Balance: " + inquiryResponse.Result.BalancePlusCredit.ToString("c") +
                                                    "  New Balance: " + inquiryResponse.Result.BalanceNoCredit.ToString("c"));

                                                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                            }
                                            else
                                            {
                                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                            }
                                            creditHandlerService.SaveToDB(transaction);
                                        }
                                        else
                                        {
                                            logger.Error("OneCard - Inquiry Failure");
                                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                            creditHandlerService.SaveToDB(transaction);
                                        }
                                    }
                                    else
                                    {
                                        logger.Error("OneCard - Inquiry PreInit Failure: OneCardTransId is empty");
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                }
                                else
                                {
                                    logger.Error("OneCard - Inquiry PreInit Failure: OneCardTransId is empty");
                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    creditHandlerService.SaveToDB(transaction);
                                }
                            }
                            else
                            {
                                logger.Error("OneCard - Inquiry PreInit Failure: Unable to get OneCardTransId");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                        }
                        else
                        {
                            logger.Error("OneCard - Inquiry Failure: Missing or invalid StoredValue Track2");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            creditHandlerService.SaveToDB(transaction);
                        }
                    }
                    else
                    {
                        logger.Error("OneCard - Inquiry Failure: Missing or invalid StoredValue CardSwipe");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
                else
                {
                    logger.Error("OneCard - Inquiry Failure: Missing or invalid SessionId");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");

                transaction.TransactionResult += "Error - An unhandled exception has occurred while attempting a Loyalty Inquiry";
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        #endregion

        /// <summary>
        /// Capability flags for callers: no promotion codes, fingerprints, offline credit or
        /// account management.
        /// </summary>
        public bool HasPromotionCodes()
        {
            return false;
        }

        public bool HasFingerprint()
        {
            return false;
        }

        /// <summary>
        /// Offline CC is intended for the Swipe client only.
        /// </summary>
        /// <returns></returns>
        public bool HasOfflineCC()
        {
            return false;
        }

        /// <summary>
        /// NFC is for EMV/CL cards on the Swipe Client
        /// </summary>
        /// <returns></returns>
        public bool HasNFC()
        {
            // Reported true here, unlike the Swipe client, which reports false.
            return true;
        }

        /// <summary>
        /// DeviceDriven transactions are intended for Swipe Clients only.  The device initiates and returns a card/transaction.
        /// </summary>
        /// <returns></returns>
        public bool DeviceDriven()
        {
            // False here: transactions start from ProcessTransaction rather than from a device.
            return false;
        }

        /// <summary>
        /// As of 07/20/2023 OneCard does not have Account Management
        /// </summary>
        /// <returns></returns>
        public bool HasAccountManagement()
        {
            return false;
        }
    }
}
