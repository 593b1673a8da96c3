/*
 * Routes kiosk payments either to a stored-value card web API or to the heartland card handler,
 * and manages stored-value accounts: balance lookup, PIN check, creation, update, linking a new
 * card, PIN reset, reload and purchase. ProcessTransaction is the entry point for transaction
 * types; it dispatches to the stored-value methods or to heartland, and results are persisted
 * through creditHandlerService. Each stored-value method sets isVECard, builds its request through
 * GetClientRequest, sends it on the shared HttpClient while blocking on the task, appends the
 * status to TransactionResult and maps 2xx, 400/401 and other codes to SUCCESS or FAILURE.
 * Instance fields carry state between calls: isVECard picks the endpoint and auth header, isEmail
 * and isAddingNewCard steer account search, and is400Error and ResultMessage report the last
 * response to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;
using NLog;
using DataModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;

namespace Service.CreditHandler
{
    /// <summary>
    /// Credit handler client for the stored-value card API. Card sales, reversals and token
    /// registration are passed to the injected heartland object after setting its isVECard flag,
    /// while stored-value work is done here over HTTP. One instance holds per-call state in fields,
    /// so calls on it are meant to run one at a time.
    /// </summary>
    public class VeCashCard : ICreditHandlerClient
    {

        /// <summary>
        /// Logger named after this class; every HTTP outcome and unhandled exception below is
        /// written here.
        /// </summary>
        readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Persists transactions (SaveToDB, SaveSalesToDB, SaveReloadToDB) and starts dependent
        /// card sales through SubmitTransaction.
        /// </summary>
        private ICreditHandlerService creditHandlerService;

        /// <summary>
        /// Source of all settings; several are read again on each call rather than only in the
        /// constructor, so prefix and URI changes take effect without a new instance.
        /// </summary>
        private IConfigurationService configurationService;

        public string StoredValueName { get; private set; }

        /// <summary>
        /// Card-processing object that this class delegates non-stored-value work to, including
        /// card data typing.
        /// </summary>
        private Heartland heartland;

        /// <summary>
        /// Shared HttpClient, created lazily inside GetClientRequest; every send below uses it, so
        /// GetClientRequest must be called first in each method.
        /// </summary>
        private HttpClient client;

        /// <summary>
        /// Value of the NAME setting, sent as equipmentId when creating an account holder.
        /// </summary>
        private string kioskName;

        /// <summary>
        /// Base URI chosen by the last GetClientRequest call, either the stored-value URI or the
        /// other configured one; also used in its error log message.
        /// </summary>
        private string uri;

        /// <summary>
        /// Token sent as a Bearer Authorization header on every stored-value request.
        /// </summary>
        public string webToken;

        /// <summary>
        /// When true, a card reload whose dependent card sale did not succeed marks that sale
        /// Offline instead of failing the reload; defaults to false when the setting is absent.
        /// </summary>
        private bool offlineCC = false;

        /// <summary>
        /// Picks the endpoint and auth style in GetClientRequest and answers HasAccountManagement.
        /// Every stored-value method sets it to true; only IsBarcodePayment resets it to false.
        /// </summary>
        private bool isVECard;

        /// <summary>
        /// Set by StoredValueVECardCreateAccount from a 403 detail text; when a new card is being
        /// added, StoredValueSearchAccount searches by email if true and by phone number if false.
        /// </summary>
        private bool isEmail;

        public bool isDemoClient;
        /// <summary>
        /// Set by the caller before StoredValueSearchAccount to make a successful search link the
        /// scanned card to the found holder; the search clears it at the end of its try block.
        /// </summary>
        public bool isAddingNewCard;
        /// <summary>
        /// Reset at the start of each request and set when the API answers 400 Bad Request or 401
        /// Unauthorized, so the caller can tell those responses apart from other failures.
        /// </summary>
        public bool is400Error;

        /// <summary>
        /// Configured card prefixes with commas turned into regex alternation bars, so a setting of
        /// "AB,CD" becomes "AB|CD"; refreshed in ProcessTransaction.
        /// </summary>
        private string veCardPrefix;

        /// <summary>
        /// Holds the stored-value card number of the last transaction handed to ProcessTransaction.
        /// </summary>
        private string accountName;
        /// <summary>
        /// Text for the caller about the last account call: the server's "detail" message on some
        /// 403 responses, the numeric status code on search failures, or empty.
        /// </summary>
        public string ResultMessage;

        private const int sessionIdTimeoutMinutes = 60;

        private string cachedSessionId;

        private DateTime sessionIdExpiration = DateTime.Now;

        /// <summary>
        /// Reads the settings used across calls once at construction: stored-value name, kiosk
        /// name, offline-card flag, web token and card prefixes.
        /// </summary>
        public VeCashCard(ICreditHandlerService creditHandlerService, Heartland heartland, IConfigurationService configurationService)
        {
            this.heartland = heartland;
            this.configurationService = configurationService;

            this.creditHandlerService = creditHandlerService;
            StoredValueName = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_STOREDVALUENAME);
            kioskName = configurationService.GetValue(SettingNames.NAME);

            offlineCC = configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINECREDITCARDSALES, false);
            webToken = configurationService.GetValue(SettingNames.STOREDVALUECARD_WEBTOKEN);
            // Commas in the prefix setting become '|' so the list can be dropped straight into a
            // regex alternation.
            veCardPrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX).Replace(',', '|');
        }


        public void BatchTransactions(List<TransactionData> transactions)
        {
        }

        /// <summary>
        /// Decides whether a scanned barcode is a payment card and records in isVECard whether it
        /// is a stored-value card. A barcode that matches the configured prefix pattern is a
        /// stored-value card; any other barcode is accepted only when it is exactly 14 characters
        /// long, and then isVECard stays false. An empty or null barcode returns false.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            var valid = false;
            // Reset first so a non-matching or empty barcode leaves the stored-value endpoint
            // unselected for later requests and for HasAccountManagement.
            isVECard = false;

            // Read fresh from configuration on each scan into a local that shadows the field; the
            // field itself is not updated here.
            string veCardPrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX).Replace(',', '|');

            if (!string.IsNullOrEmpty(barcode))
            {
                // The pattern is "(^)" followed by the alternation list, e.g. "(^)AB|CD" for a
                // setting of "AB,CD".
                if (veCardPrefix != null && Regex.IsMatch(barcode, @"(^)" + veCardPrefix))
                {
                    logger.Info("IsBarcodePayment = True " + barcode + " is correct length for VECARD");
                    valid = true;
                    isVECard = true;
                }
                else
                {
                    // Non-prefixed barcodes must be 14 characters: a 13-character scan is logged
                    // as a warning and rejected, a 14-character scan is accepted.
                    if (barcode.Length != 14)
                    {
                        logger.Warn(string.Format("GetStoredValueCardNumber Barcode detected {0} is not the correct length {1}", barcode, barcode.Length));
                    }
                    else
                    {
                        logger.Info("IsBarcodePayment = True " + barcode + " is correct length for USConnect");
                        valid = true;
                    }
                }    
            }

            return valid;
        }

        public bool HasBarcodePayment()
        {
            return false;
        }

        /// <summary>
        /// Classifies a swipe's card data by delegating to heartland; called for every swipe before
        /// sales, reversals and contactless reloads.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            heartland.GetCardDataType(cardData);
        }

        /// <summary>
        /// Dispatches one transaction by type. Sale pays from the stored-value account when the
        /// transaction is stored value, sends positive card totals to heartland, and closes zero
        /// totals locally; balance inquiry and stored-value add go to the methods below; token
        /// register/unregister and card reversals go to heartland; stored-value reversals and
        /// unknown types fail. Whatever handler ran, a transaction still in PROCESSING at the end
        /// is moved to SUBMITTED and saved.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            // Cleared before dispatch so the flag reflects only this transaction's responses.
            is400Error = false;
            accountName = transaction.GetStoredValueCardNumber();
            // Re-read so the prefix checks in the account methods use the current setting.
            veCardPrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX).Replace(',', '|');
            creditHandlerService.NewAttempt(transaction);

            switch (transaction.TransactionType)
            {
                case TransactionType.Sale:
                    // Card data types must be set on each swipe before IsStoredValue and the
                    // heartland sale read them.
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));  
                    if (transaction.IsStoredValue())
                    {
                        StoredValueVECardPurchase(transaction);
                    }
                    else
                    {
                        if (transaction.GetGrandTotal() > 0)
                        {
                            // Tells heartland the card work belongs to this stored-value flow
                            // before it runs the credit sale.
                            heartland.isVECard = true;
                            heartland.CreditSale(transaction);
                        }
                        else
                        {
                            // End transaction since $0.00 sale.
                            transaction.TransactionId = (new DateTimeOffset(DateTime.Now)).ToUnixTimeSeconds().ToString();
                            transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                            // The sale rows are saved only when nothing is being reloaded; a
                            // zero-total transaction carrying a reload amount records only the
                            // transaction itself.
                            if (transaction.ReloadAmount == 0)
                            {
                                creditHandlerService.SaveSalesToDB(transaction);
                            }
                            creditHandlerService.SaveToDB(transaction);
                        }
                    }
                    break;

                case TransactionType.StoredValueBalanceInquiry:
                    StoredValueVECardAccountDetails(transaction);
                    break;

                case TransactionType.RegisterToken:
                    heartland.isVECard = true;
                    heartland.RegisterToken(transaction);
                    break;

                case TransactionType.UnregisterToken:
                    heartland.isVECard = true;
                    heartland.UnregisterToken(transaction);
                    break;

                case TransactionType.StoredValueAdd:
                    StoredValueVeCardReLoad(transaction);
                    break;

                case TransactionType.Reversal:
                    // Swipes are typed first, as in Sale, so IsStoredValue can choose between
                    // rejecting a stored-value reversal and passing a card reversal to heartland.
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    if (transaction.IsStoredValue())
                    {
                        logger.Error("OneCard - Transaction Type: " + transaction.TransactionType.ToString() + " - is not supported for OneCard");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    }
                    else
                    {
                        heartland.isVECard = true;
                        heartland.CreditReversal(transaction);
                    }
                    break;
                default:
                    logger.Error("VeCashCard - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;
            }

            // Handlers that resolved the transaction have set SUCCESS or FAILURE; anything still
            // PROCESSING was handed off without a final answer and is saved as SUBMITTED.
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Builds an HTTP request for the current mode. When isVECard is false the URI is the
        /// configured base plus action and the raw usConnect token is the Authorization header with
        /// an Accept of JSON. When true, the stored-value base URI is used, api-version=3.1 plus
        /// any extra pairs are appended as a query string, and a Bearer token is sent. It also
        /// creates the shared client on first use; on an exception it logs and returns null, which
        /// makes the caller's send throw inside the caller's own try block.
        /// </summary>
        public HttpRequestMessage GetClientRequest(HttpMethod method, string action, Dictionary<string, string> queryString = null)
        {
            HttpRequestMessage requestMessage = null;
            Uri requestUri;
            StringBuilder queryStringBuilder = new StringBuilder();

            //Assign values for the http requests based on credit card or VECashCard
            if (!isVECard)
            {
                //USConnect/Heartland
                uri = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTURI);
                requestUri = new Uri(uri + action);
            } else
            {
                //VECashCard
                uri = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_URI);
                Dictionary<string, string> defaultQueryString = new Dictionary<string, string>();
                // api-version is always the first query pair; for action "/sales" the result is
                // "/sales?api-version=3.1".
                defaultQueryString.Add("api-version", "3.1");

                if (queryString != null)
                {
                    // Merging through ToDictionary throws ArgumentException if the caller passes a
                    // key that is already present, such as "api-version".
                    defaultQueryString = defaultQueryString.Concat(queryString).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }

                // Actions that already carry a query string start the appended pairs with '&':
                // "/AccountHolders?equipmentId=K1" becomes
                // "/AccountHolders?equipmentId=K1&api-version=3.1".
                var first = !action.Contains("?");
                foreach (KeyValuePair<string, string> pair in defaultQueryString)
                {
                    if (!first)
                        queryStringBuilder.Append("&");
                    else
                        queryStringBuilder.Append("?");

                    // Keys and values are percent-encoded here, so values passed in the dictionary
                    // must not be escaped beforehand.
                    queryStringBuilder.AppendFormat("{0}={1}", Uri.EscapeDataString(pair.Key), Uri.EscapeDataString(pair.Value));

                    first = false;
                }
                queryStringBuilder.ToString();

                requestUri = new Uri(uri + action + queryStringBuilder.ToString());
            }
            

            try
            {
                string usConnectToken = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTTOKEN);

                if (client == null)
                {
                    // These ServicePointManager settings are process-wide: TLS 1.2 is forced and
                    // DNS results are cached for one minute, which lets the long-lived client
                    // notice address changes.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                    // The handler decompresses gzip and deflate responses, so the string reads
                    // below receive plain text.
                    client = new HttpClient(new HttpClientHandler
                    {
                        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                    });
                }

                if (!uri.EndsWith("/"))
                {
                    uri += "/";
                }

                requestMessage = new HttpRequestMessage(method, requestUri);

                if (!isVECard)
                {
                    requestMessage.Headers.Add("Authorization", usConnectToken);
                    requestMessage.Headers.Add("Accept", "application/json");

                }
                else
                {
                    requestMessage.Headers.Add("Authorization", "Bearer " + webToken);
                }

                ServicePoint servicePoint = ServicePointManager.FindServicePoint(requestUri);
                // Connections to this host are recycled after one minute, so the long-lived client
                // reconnects and picks up fresh DNS.
                servicePoint.ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception occurred while creating a request " + uri + action);
            }

            return requestMessage;
        }

        /// <summary>
        /// Reload the stored value.
        /// This function will initiate a credit sale to precede the load if a ReloadAmount is greater than $0.
        /// </summary>
        public void StoredValueVeCardReLoad(TransactionData transaction)
        {
            // Selects the stored-value endpoint and bearer token for the reload request sent later
            // by SendReload.
            isVECard = true;
            try
            {
                // A zero or negative reload amount goes straight to the failure branch at the
                // bottom.
                if (transaction.ReloadAmount > 0)
                {
                    // A ReloadTransaction already attached is reused, so a second pass over the
                    // same transaction does not start another card sale.
                    if (transaction.ReloadTransaction == null)
                    {

                        // The dependent card sale is created only when a contactless swipe is
                        // present; without one, a non-cash reload finds no ReloadTransaction and
                        // fails below.
                        if (transaction.CardSwipes.Where(x => x.CardType == CardType.Contactless).Any())
                        {
                            transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                            // The dependent sale carries only the contactless swipes and a single
                            // line with price equal to the reload amount and quantity 1, so a
                            // 20.00 reload becomes a 20.00 card sale of one "StoredValueReload"
                            // item.
                            transaction.ReloadTransaction = new TransactionData
                            {
                                CardSwipes = transaction.CardSwipes.Where(x => x.CardType == CardType.Contactless).ToList(),
                                Status = CreditHandlerTransactionStatus.SUBMITTED,
                                TransactionMethod = DataModel.TransactionMethod.Card,
                                Sale = new DataModel.Sale
                                {
                                    TransactionDate = DateTime.Now,
                                    PaymentTypeId = DataModel.PaymentTypes.StoredValue,
                                    GrandTotal = transaction.ReloadAmount,
                                    SaleItems = new List<DataModel.SaleItem>()
                                    {
                                        new DataModel.SaleItem()
                                        {
                                            Price = transaction.ReloadAmount,
                                            Quantity = 1,
                                            ProductName = "Heartland - Stored Value Reload",
                                            ProductCode = "StoredValueReload"
                                        }
                                    }
                                },
                                TransactionType = DataModel.TransactionType.Sale,
                                ReloadAmount = transaction.ReloadAmount,
                                Offline = transaction.Offline
                            };

                            // Saving first gives the dependent sale its Id, which is linked back
                            // through ReloadTransactionId before it is submitted.
                            transaction.ReloadTransaction.Id = creditHandlerService.SaveToDB(transaction.ReloadTransaction);

                            transaction.ReloadTransactionId = transaction.ReloadTransaction.Id;

                            // The parent transaction adopts the reload sale's Sale so both records
                            // describe the same line item.
                            transaction.Sale = transaction.ReloadTransaction.Sale;

                            // The status this call leaves on the dependent sale decides below
                            // whether the stored-value load is sent.
                            creditHandlerService.SubmitTransaction(transaction.ReloadTransaction);
                        }
                    }

                    var reloadSuccess = false;

                    if (string.IsNullOrEmpty(transaction.TransactionId2))
                    {
                        // Given a new GUID only when empty, so an id already set is kept.
                        transaction.TransactionId2 = Guid.NewGuid().ToString();
                    }


                    var reloadCashCardDto = new ReloadCashCardDto
                    {
                        id = Guid.NewGuid(),
                        accountToken = transaction.StoredValueInfo.Barcode,
                        equipmentId = configurationService.GetValue(SettingNames.NAME),
                        saleType = "LOAD",
                        fundingUnit = "usd",
                        totalAmount = (double)transaction.ReloadAmount,
                        transactionDate = transaction.TransactionDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    };

                    // Cash reloads need no card approval and are sent right away.
                    if (transaction.TransactionMethod == DataModel.TransactionMethod.Cash)
                    {
                        reloadCashCardDto.load_type = "cash";
                        reloadSuccess = true;
                    }
                    else if (transaction.ReloadTransaction != null && transaction.ReloadTransaction.Status != CreditHandlerTransactionStatus.FAILURE)
                    {
                        reloadCashCardDto.load_type = "card";

                        // Only an approved card sale sends the load; a pending sale is marked
                        // Offline when offline card sales are enabled and otherwise left as is,
                        // with no load sent in either case.
                        if (transaction.ReloadTransaction.Status == CreditHandlerTransactionStatus.SUCCESS)
                        {
                            reloadSuccess = true;
                            logger.Info(string.Format("Heartland Reload: ID:{0} Dependent Credit Card Transaction has been approved ID:{1} Amount:{2:c}", transaction.Id, transaction.ReloadTransactionId, transaction.ReloadTransaction.ReloadAmount));
                        }
                        else if (offlineCC)
                        {
                            transaction.ReloadTransaction.Offline = true;
                        }
                    }
                    else
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        // The ?. leaves the id blank in the message when no dependent sale was
                        // created, such as a card reload without a contactless swipe.
                        transaction.TransactionResult += string.Format("Heartland Reload Failure: Dependent CreditSale transaction ID:({0}) failure", transaction.ReloadTransaction?.Id);
                        creditHandlerService.SaveToDB(transaction);
                    }

                    if (reloadSuccess)
                    {
                        SendReload(transaction, reloadCashCardDto);
                    }
                }
                else
                {
                    logger.Error("StoredValueLoad Error - No Reload Amount specified");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValueLoad Error - An unhandled exception has occurred while trying to reload a stored value card");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }


        /// <summary>
        /// Posts a stored-value load to /sales and applies the response to the transaction. On
        /// success the new balance and account id come from the response and both the reload row
        /// and the transaction are saved; 400 and 401 set is400Error; other failures log the
        /// server's declined code and message. Exceptions are only logged, so the transaction keeps
        /// the status it had.
        /// </summary>
        public void SendReload(TransactionData transaction, ReloadCashCardDto reloadCashCardDto)
        {
            try
            {
                // Expects isVECard to be true already, as set by StoredValueVeCardReLoad, so the
                // stored-value URI and bearer token are used.
                HttpRequestMessage clientRequest = GetClientRequest(HttpMethod.Post, "/sales");

                is400Error = false;

                // The body is serialized before card_number is filled in, so the masked
                // placeholder below reaches only the stored TransactionRequest, not the server.
                clientRequest.Content = new StringContent(JsonConvert.SerializeObject(reloadCashCardDto), Encoding.UTF8, "application/json");

                // Records only whether the card came from a barcode or a swipe: a non-empty
                // Barcode gives the BARCODE placeholder, a null or empty one gives CARD_SWIPE.
                reloadCashCardDto.card_number = transaction.Barcode?.Length > 0 ? "**** BARCODE ****" : "**** CARD_SWIPE ****";
                transaction.TransactionRequest = JsonConvert.SerializeObject(reloadCashCardDto);

                var clientTask = client.SendAsync(clientRequest, HttpCompletionOption.ResponseContentRead);
                // Blocks the calling thread until the response arrives; an HTTP failure surfaces
                // as an AggregateException caught below.
                clientTask.Wait();

                Task<string> readTask = clientTask.Result.Content.ReadAsStringAsync();
                readTask.Wait();

                // Appended, not assigned, so earlier text in TransactionResult is kept; e.g. "(200
                // OK) {...}".
                transaction.TransactionResult += string.Format("({0} {1}) {2}", (int)clientTask.Result.StatusCode, clientTask.Result.ReasonPhrase, readTask.Result);

                if (clientTask.Result.IsSuccessStatusCode)
                {
                    // Parsing starts at the first '{', skipping any text the server puts before
                    // the JSON.
                    var response = JsonConvert.DeserializeObject<PurchaseResponseVECASHDto>(readTask.Result.Substring(readTask.Result.IndexOf("{")));

                    logger.Info(string.Format("Heartland Reload Success: AccountId: {0} New Available Balance: {1} ", response.id, response.currentBalance));

                    transaction.StoredValueInfo.AccountId = response.id.ToString();

                    // The response balance is a double and is converted to decimal for storage.
                    transaction.StoredValueInfo.Balance = (decimal)response.currentBalance;

                    transaction.TransactionId = response.id.ToString();

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                    // The reload row is saved before the transaction record.
                    creditHandlerService.SaveReloadToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else if (clientTask.Result.StatusCode == HttpStatusCode.BadRequest || clientTask.Result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    is400Error = true;
                    logger.Error(string.Format("UsConnect GetAccountInfo Error: ({0} {1})", readTask.Result, (int)clientTask.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    // Declined responses are read as a code and message for the log; the same
                    // first-brace trimming applies.
                    var errorResponse = JsonConvert.DeserializeObject<DeclinedResponseDto>(readTask.Result.Substring(readTask.Result.IndexOf("{")));
                    logger.Error(string.Format("Heartland Reload Failure: ({0} {1})  {2}: {3}", (int)clientTask.Result.StatusCode, clientTask.Result.ReasonPhrase, errorResponse.code, errorResponse.message));

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Looks up the account holder of the transaction's stored-value card and replaces
        /// StoredValueInfo with the holder's name, contact details, contact preferences and
        /// balance. A 404 for a barcode matching the card prefix is turned into a REGISTER request
        /// that carries the barcode as AccountId, with the transaction marked failed so the caller
        /// can start registration; 400/401 set is400Error. Exceptions are logged only and leave the
        /// status unchanged.
        /// </summary>
        public void StoredValueVECardAccountDetails(TransactionData transaction)
        {
            isVECard = true;
            try
            {
                HttpRequestMessage clientRequest = GetClientRequest(HttpMethod.Get, "/Accounts/" + transaction.GetStoredValueCardNumber() + "/AccountHolder");
                var clienttask = client.SendAsync(clientRequest, HttpCompletionOption.ResponseContentRead);
                clienttask.Wait();

                is400Error = false;
                Task<string> readtask = clienttask.Result.Content.ReadAsStringAsync();
                readtask.Wait();

                // Only the body length is recorded here, unlike the sale calls, which append the
                // whole body.
                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)clienttask.Result.StatusCode, clienttask.Result.ReasonPhrase, readtask.Result.Length);

                if (clienttask.Result.IsSuccessStatusCode)
                {
                    var response = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(readtask.Result);
                    // A new AccountInfo replaces the old one, so fields not set here, such as
                    // PinNumber, are dropped.
                    transaction.StoredValueInfo = new AccountInfo
                    {
                        AccountHolderId = response.Id.ToString(),
                        Barcode = transaction.Barcode,
                        Balance = (decimal)response.CurrentBalance,
                        FirstName = response.FirstName,
                        LastName = response.LastName,
                        Email = response.Email,
                        PhoneNumber = response.PhoneNumber,
                        isSMSChecked = response.UsePhone,
                        isEmailChecked = response.UseEmail
                        
                    };
                    logger.Info(string.Format("UsConnect GetAccountInfo Success: AccountHolderId: {0} Balance: {1}", transaction.GetStoredValueCardNumber(), response.CurrentBalance));
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                    creditHandlerService.SaveToDB(transaction);
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.NotFound && veCardPrefix != null && Regex.IsMatch(transaction.Barcode, @"(^)" + veCardPrefix))
                {
                    transaction.StoredValueInfo = new AccountInfo
                    {
                        AccountId = transaction.Barcode,
                        StoredValueTransactionType = StoredValueTransactionType.REGISTER
                    };

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.BadRequest || clienttask.Result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    is400Error = true;
                    logger.Error(string.Format("UsConnect GetAccountInfo Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    logger.Error(string.Format("UsConnect GetAccountInfo Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "UsConnect an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Checks a holder id and PIN pair against the API. The response body is not parsed; a
        /// success status alone marks the transaction SUCCESS with TransactionMethod StoredValue,
        /// and failures split into 400/401 and others as elsewhere.
        /// </summary>
        public void StoredValueVECardAccountInfoDetails(TransactionData transaction)
        {
            isVECard = true;
            try
            {
                // The PIN is escaped into the query; since the action now contains '?',
                // GetClientRequest appends api-version with '&'.
                HttpRequestMessage clientRequest = GetClientRequest(HttpMethod.Get, "/AccountHolders/" + transaction.StoredValueInfo.AccountHolderId + "?PIN=" + EscapeQueryValue(transaction.StoredValueInfo.PinNumber));
                var clienttask = client.SendAsync(clientRequest, HttpCompletionOption.ResponseContentRead);
                clienttask.Wait();

                is400Error = false;
                Task<string> readtask = clienttask.Result.Content.ReadAsStringAsync();
                readtask.Wait();

                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)clienttask.Result.StatusCode, clienttask.Result.ReasonPhrase, readtask.Result.Length);

                if (clienttask.Result.IsSuccessStatusCode)
                {
                    logger.Info("UsConnect GetAccountInfo Success: AccountId: " + transaction.GetStoredValueCardNumber());

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.TransactionMethod = DataModel.TransactionMethod.StoredValue;

                    creditHandlerService.SaveToDB(transaction);
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.BadRequest || clienttask.Result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    is400Error = true;
                    logger.Error(string.Format("VeCashCard GetAccountInfo Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    logger.Error(string.Format("VeCashCard GetAccountInfo Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "UsConnect an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Creates an account holder for the scanned barcode from the name, contact details, PIN
        /// and preferences in StoredValueInfo. On success StoredValueInfo is rebuilt from the
        /// response and marked REGISTER. A 403 for a prefixed card means the account already
        /// exists: the server's detail text goes to ResultMessage, the type becomes
        /// EXISTINGACCOUNT, and isEmail records whether that text holds an email address, which
        /// StoredValueSearchAccount uses next.
        /// </summary>
        public void StoredValueVECardCreateAccount(TransactionData transactionData)
        {
            isVECard = true;
            try
            {
                // kioskName identifies this kiosk as the equipment creating the account.
                HttpRequestMessage clientRequest = GetClientRequest(HttpMethod.Post, "/AccountHolders?equipmentId=" + EscapeQueryValue(kioskName));
                is400Error = false;

                VECashAccountDetailsDto accountDetailsDto = new VECashAccountDetailsDto
                {
                    Token = transactionData.Barcode,
                    FirstName = transactionData.StoredValueInfo.FirstName,
                    LastName = transactionData.StoredValueInfo.LastName,
                    Email = transactionData.StoredValueInfo.Email,
                    PhoneNumber = transactionData.StoredValueInfo.PhoneNumber,
                    Password = transactionData.StoredValueInfo.PinNumber,
                    UseEmail = transactionData.StoredValueInfo.isEmailChecked,
                    UsePhone = transactionData.StoredValueInfo.isSMSChecked
                };

                clientRequest.Content = new StringContent(JsonConvert.SerializeObject(accountDetailsDto), Encoding.UTF8, "application/json");
                // The PIN is masked after the request body was serialized, so the server gets the
                // real value and TransactionRequest stores "****".
                accountDetailsDto.Password = "****";
                transactionData.TransactionRequest = JsonConvert.SerializeObject(accountDetailsDto);

                Task<HttpResponseMessage> clienttask = client.SendAsync(clientRequest, HttpCompletionOption.ResponseContentRead);
                clienttask.Wait();

                Task<string> readtask = clienttask.Result.Content.ReadAsStringAsync();
                readtask.Wait();

                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)clienttask.Result.StatusCode, clienttask.Result.ReasonPhrase, readtask.Result.Length);
                // Cleared only after the response arrives; an exception before that leaves the
                // previous message in place.
                ResultMessage = string.Empty;

                if (clienttask.Result.IsSuccessStatusCode)
                {
                    var response = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(readtask.Result);
                    transactionData.StoredValueInfo = new AccountInfo
                    {
                        AccountHolderId = response.Id.ToString(),
                        Barcode = response.Accounts[0].Token,
                        Balance = (decimal)response.CurrentBalance,
                        FirstName = response.FirstName,
                        LastName = response.LastName,
                        Email = response.Email,
                        PhoneNumber = response.PhoneNumber,
                        isSMSChecked = response.UsePhone,
                        isEmailChecked = response.UseEmail
                    };

                    // With several accounts the one whose token equals the scanned barcode is
                    // chosen: tokens T1 and T2 with T2 scanned give T2's id, and the barcode is
                    // set back to the scan. If no token matches, First throws and the catch only
                    // logs.
                    if (response.Accounts.Length > 1)
                    {
                        transactionData.StoredValueInfo.AccountId = response.Accounts.Where(x => x.Token == transactionData.Barcode).First().Id;
                        transactionData.StoredValueInfo.Barcode = transactionData.Barcode;
                    }
                    else
                    {
                        transactionData.StoredValueInfo.AccountId = response.Accounts[0].Id.ToString();
                    }
                    transactionData.Token = transactionData.StoredValueInfo.Barcode;
                    transactionData.TransactionMethod = TransactionMethod.StoredValue;
                    transactionData.StoredValueInfo.StoredValueTransactionType = StoredValueTransactionType.REGISTER;

                    logger.Info(string.Format("VECashCard GetAccountInfo Success: AccountId: {0} Balance: {1}", transactionData.GetStoredValueCardNumber(), response.Accounts[0].CurrentBalance));

                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.Forbidden && veCardPrefix != null && Regex.IsMatch(transactionData.Barcode, @"(^)" + veCardPrefix))
                {
                    // The 403 body is parsed as a JSON object and its "detail" field becomes the
                    // user-facing message; a body without that field throws into the catch.
                    ResultMessage = JObject.Parse(readtask.Result)["detail"].ToString();
                   
                    transactionData.StoredValueInfo.StoredValueTransactionType = StoredValueTransactionType.EXISTINGACCOUNT;
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                    
                    // An '@' in the detail text is taken as an email address; anything else leads
                    // the later search to use the phone number.
                    if (ResultMessage.Contains("@"))
                    {
                        isEmail = true;
                    }
                    else
                    {
                        isEmail = false;
                    }
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.BadRequest || clienttask.Result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    is400Error = true;
                    logger.Error(string.Format("VeCashCard Create Account Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else
                {
                    logger.Error(string.Format("VeCashCard Create Account Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        /// <summary>
        /// Sends the holder's current details from StoredValueInfo with PUT and Active set to true.
        /// Only the status is used: success marks SUCCESS without refreshing StoredValueInfo from
        /// the response, and failures split into 400/401 and others.
        /// </summary>
        public void StoredValueVECardUpdateInfo(TransactionData transactionData)
        {
            isVECard = true;
            try
            {
                HttpRequestMessage clientRequest = GetClientRequest(HttpMethod.Put, "/AccountHolders/" + transactionData.StoredValueInfo.AccountHolderId);
                is400Error = false;

                VECashAccountDetailsDto accountDetailsDto = new VECashAccountDetailsDto
                {
                    Token = transactionData.StoredValueInfo.Barcode,
                    FirstName = transactionData.StoredValueInfo.FirstName,
                    LastName = transactionData.StoredValueInfo.LastName,
                    Email = transactionData.StoredValueInfo.Email,
                    PhoneNumber = transactionData.StoredValueInfo.PhoneNumber,
                    Password = transactionData.StoredValueInfo.PinNumber,
                    Id = transactionData.StoredValueInfo.AccountHolderId,
                    UseEmail = transactionData.StoredValueInfo.isEmailChecked,
                    UsePhone = transactionData.StoredValueInfo.isSMSChecked,
                    Active = true
                };

                clientRequest.Content = new StringContent(JsonConvert.SerializeObject(accountDetailsDto), Encoding.UTF8, "application/json");
                // Masked after serialization, as in account creation, so only the stored request
                // shows "****".
                accountDetailsDto.Password = "****";
                transactionData.TransactionRequest = JsonConvert.SerializeObject(accountDetailsDto);

                Task<HttpResponseMessage> clienttask = client.SendAsync(clientRequest, HttpCompletionOption.ResponseContentRead);
                clienttask.Wait();

                Task<string> readtask = clienttask.Result.Content.ReadAsStringAsync();
                readtask.Wait();

                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)clienttask.Result.StatusCode, clienttask.Result.ReasonPhrase, readtask.Result.Length);
                ResultMessage = string.Empty;

                if (clienttask.Result.IsSuccessStatusCode)
                {
                    logger.Info("VECashCard Info Update Success: AccountId: " + transactionData.GetStoredValueCardNumber());

                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.BadRequest || clienttask.Result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    is400Error = true;
                    logger.Error(string.Format("VECashCard Info Update Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else
                {
                    logger.Error(string.Format("VECashCard Info Update Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        /// <summary>
        /// Searches account holders by a search string plus PIN. When isAddingNewCard is set, the
        /// string is the email or phone number chosen by isEmail and a match goes on to link the
        /// scanned card through StoredValueAddNewCardToAccount; otherwise SearchEntry is used and
        /// the match becomes the transaction's account. 403 and other non-400/401 failures leave
        /// the status code as text in ResultMessage.
        /// </summary>
        public void StoredValueSearchAccount(TransactionData transaction)
        {
            isVECard = true;
            try
            {
                is400Error = false;
                HttpRequestMessage clientRequest;

                // isEmail comes from the detail text of an earlier 403 in
                // StoredValueVECardCreateAccount, so this path relies on that call having run
                // first.
                if (isAddingNewCard)
                {
                    if (isEmail)
                    {
                        // Go here if searching accounts with email
                        clientRequest = GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeQueryValue(transaction.StoredValueInfo.Email) + "&PIN=" + EscapeQueryValue(transaction.StoredValueInfo.PinNumber));
                    }
                    else
                    {
                        // Go here if searching accounts with phone
                        clientRequest = GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeQueryValue(transaction.StoredValueInfo.PhoneNumber) + "&PIN=" + EscapeQueryValue(transaction.StoredValueInfo.PinNumber));
                    }


                }
                else
                {
                    clientRequest = GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeQueryValue(transaction.StoredValueInfo.SearchEntry) + "&PIN=" + EscapeQueryValue(transaction.StoredValueInfo.PinNumber));
                }


                var clienttask = client.SendAsync(clientRequest, HttpCompletionOption.ResponseContentRead);
                clienttask.Wait();

                Task<string> readtask = clienttask.Result.Content.ReadAsStringAsync();
                readtask.Wait();

                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)clienttask.Result.StatusCode, clienttask.Result.ReasonPhrase, readtask.Result.Length);

                if (clienttask.Result.IsSuccessStatusCode)
                {
                    var response = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(readtask.Result);
                    if (isAddingNewCard)
                    {
                        // Barcode keeps the newly scanned card here, before transaction.Barcode is
                        // overwritten below; StoredValueAddNewCardToAccount sends this value as
                        // the token to link.
                        transaction.StoredValueInfo = new AccountInfo
                        {
                            AccountId = response.Accounts[0].Id,
                            Balance = (decimal)response.CurrentBalance,
                            Barcode = transaction.Barcode,
                            FirstName = response.FirstName,
                            LastName = response.LastName,
                            PhoneNumber = response.PhoneNumber,
                            Email = response.Email,
                            isSMSChecked = response.UsePhone,
                            isEmailChecked = response.UseEmail
                        };
                        transaction.StoredValueInfo.AccountHolderId = response.Id.ToString();
                        // The transaction now points at the holder's existing first card, while
                        // StoredValueInfo.Barcode still holds the new one.
                        transaction.Barcode = response.Accounts[0].Token;
                        transaction.TransactionMethod = TransactionMethod.StoredValue;

                        // The linking call sets the final status and saves the transaction, so
                        // this branch does neither.
                        StoredValueAddNewCardToAccount(transaction);
                    }
                    else
                    {
                        transaction.StoredValueInfo = new AccountInfo
                        {
                            AccountHolderId = response.Id.ToString(),
                            Barcode = response.Accounts[0].Token,
                            Balance = (decimal)response.CurrentBalance,
                            FirstName = response.FirstName,
                            LastName = response.LastName,
                            PhoneNumber = response.PhoneNumber,
                            Email = response.Email,
                            isSMSChecked = response.UsePhone,
                            isEmailChecked = response.UseEmail,
                            StoredValueTransactionType = transaction.StoredValueInfo.StoredValueTransactionType
                        };
                        transaction.Barcode = response.Accounts[0].Token;
                        transaction.TransactionMethod = TransactionMethod.StoredValue;

                        logger.Info(string.Format("VECashCard GetAccountInfo Success: AccountId: {0} Balance: {1}", transaction.GetStoredValueCardNumber(), response.Accounts[0].CurrentBalance));
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.Forbidden)
                {
                    // ResultMessage gets the numeric code as text, "403" here.
                    ResultMessage = ((int)clienttask.Result.StatusCode).ToString();
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.BadRequest || clienttask.Result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    is400Error = true;
                    logger.Error(string.Format("VECashCard GetAccountInfo Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    // Also the numeric code, e.g. "404" or "500".
                    ResultMessage = ((int)clienttask.Result.StatusCode).ToString();
                    logger.Error(string.Format("VECashCard GetAccountInfo Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            // Cleared inside the try, so an exception leaves isAddingNewCard set for the next
            // search.
            isAddingNewCard = false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Links the card token in StoredValueInfo.Barcode to the holder in
        /// StoredValueInfo.AccountHolderId with a POST that has no body. On success StoredValueInfo
        /// and Token are rebuilt from the first account of the response. A 403 for a prefixed card
        /// puts the server's detail text in ResultMessage; other failures split into 400/401 and
        /// the rest.
        /// </summary>
        public void StoredValueAddNewCardToAccount(TransactionData transactionData)
        {
            isVECard = true;
            try
            {
                // The token travels escaped in the query; GetClientRequest then appends
                // api-version with '&'.
                HttpRequestMessage clientRequest = GetClientRequest(HttpMethod.Post, "/AccountHolders/" + transactionData.StoredValueInfo.AccountHolderId + "/accounts?token=" + EscapeQueryValue(transactionData.StoredValueInfo.Barcode));

                Task<HttpResponseMessage> clienttask = client.SendAsync(clientRequest, HttpCompletionOption.ResponseContentRead);
                clienttask.Wait();

                is400Error = false;
                Task<string> readtask = clienttask.Result.Content.ReadAsStringAsync();
                readtask.Wait();

                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)clienttask.Result.StatusCode, clienttask.Result.ReasonPhrase, readtask.Result.Length);
                ResultMessage = string.Empty;

                if (clienttask.Result.IsSuccessStatusCode)
                {
                    var response = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(readtask.Result);
                    transactionData.StoredValueInfo = new AccountInfo
                    {
                        AccountHolderId = response.Id.ToString(),
                        AccountId = response.Accounts[0].Id,
                        Barcode = response.Accounts[0].Token,
                        Balance = (decimal)response.CurrentBalance,
                        FirstName = response.FirstName,
                        LastName = response.LastName,
                        Email = response.Email,
                        PhoneNumber = response.PhoneNumber,
                        isSMSChecked = response.UsePhone,
                        isEmailChecked = response.UseEmail
                    };

                    transactionData.Token = response.Accounts[0].Token;

                    logger.Info(string.Format("VECashCard GetAccountInfo Success: AccountId: {0} Balance: {1}", transactionData.GetStoredValueCardNumber(), response.Accounts[0].CurrentBalance));

                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.Forbidden && veCardPrefix != null && Regex.IsMatch(transactionData.StoredValueInfo.Barcode, @"(^)" + veCardPrefix))
                {
                    ResultMessage = JObject.Parse(readtask.Result)["detail"].ToString();
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.BadRequest || clienttask.Result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    is400Error = true;
                    logger.Error(string.Format("VeCashCard Adding New Card Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else
                {
                    logger.Error(string.Format("VeCashCard Adding New Card Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        /// <summary>
        /// Starts a PIN reset for the holder matched by SearchEntry. Only the status code is used:
        /// success marks SUCCESS, and failures split into 400/401 and the rest.
        /// </summary>
        public void StoredValuePinRecover(TransactionData transactionData)
        {
            isVECard = true;
            try
            {
                HttpRequestMessage clientRequest = GetClientRequest(HttpMethod.Get, "/AccountHolders/createReset?searchString=" + EscapeQueryValue(transactionData.StoredValueInfo.SearchEntry));
                is400Error = false;

                Task<HttpResponseMessage> clienttask = client.SendAsync(clientRequest, HttpCompletionOption.ResponseContentRead);
                clienttask.Wait();

                Task<string> readtask = clienttask.Result.Content.ReadAsStringAsync();
                readtask.Wait();

                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)clienttask.Result.StatusCode, clienttask.Result.ReasonPhrase, readtask.Result.Length);
                ResultMessage = string.Empty;

                if (clienttask.Result.IsSuccessStatusCode)
                {
                    logger.Info("VECashCard Reset Pin- success. Search entry: " + transactionData.StoredValueInfo.SearchEntry);
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (clienttask.Result.StatusCode == HttpStatusCode.BadRequest || clienttask.Result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    is400Error = true;
                    logger.Error(string.Format("VeCashCard Reset Pin- Error: ({0} {1})", readtask.Result, (int)clienttask.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else
                {
                    logger.Error("VECashCard Reset Pin- Error. Search entry: " + transactionData.StoredValueInfo.SearchEntry);
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        /// <summary>
        /// Charges the sale's grand total to the stored-value card with a SALE posted to /sales. On
        /// success the response id, account token, balance and contact preferences are written to
        /// the transaction and both the sale rows and the transaction are saved. On failure, flags
        /// are derived from text in TransactionResult; exceptions mark the transaction failed and
        /// save it.
        /// </summary>
        public void StoredValueVECardPurchase(TransactionData transaction)
        {
            isVECard = true;
            try
            {
                HttpRequestMessage clientRequest = GetClientRequest(HttpMethod.Post, "/sales");

                transaction.Sale.SaleItems.Select(x => new ItemDto()
                {
                    barcode = x.ScannedBarcode,
                    price = x.Price - x.Discount + x.Fee,
                    deposit = x.Deposit,
                    description = x.ProductName,
                    tax = x.TaxRate1 + x.TaxRate2 + x.TaxRate3 + x.TaxRate4 > 0.0M ? Math.Round(((x.Price - x.Discount + x.Fee) * x.TaxRate1 + (x.Price - x.Discount + x.Fee)  * x.TaxRate2 + (x.Price - x.Discount + x.Fee) * x.TaxRate3 + (x.Price - x.Discount + x.Fee) * x.TaxRate4), 2, MidpointRounding.AwayFromZero) : 0,
                    quantity = x.Quantity
                }).ToArray();

                if (string.IsNullOrEmpty(transaction.TransactionId2))
                {
                    transaction.TransactionId2 = Guid.NewGuid().ToString();
                }

                // The request id is a fresh GUID each call; totalAmount is the sale's GrandTotal
                // and the account token comes from GetStoredValueCardNumber.
                var purchase = new PurchaseVECashDto
                {
                    id = Guid.NewGuid(),
                    accountToken = transaction.GetStoredValueCardNumber(),
                    equipmentId = configurationService.GetValue(SettingNames.NAME),
                    saleType = "SALE",
                    totalAmount = transaction.Sale.GrandTotal,
                    transactionDate = transaction.TransactionDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };

                clientRequest.Content = new StringContent(JsonConvert.SerializeObject(purchase), Encoding.UTF8, "application/json");
                // Unlike the account calls nothing is masked, so the stored request matches the
                // body sent.
                transaction.TransactionRequest = JsonConvert.SerializeObject(purchase);

                Task<HttpResponseMessage> clienttask = client.SendAsync(clientRequest, HttpCompletionOption.ResponseContentRead);
                clienttask.Wait();

                is400Error = false;
                Task<string> readtask = clienttask.Result.Content.ReadAsStringAsync();
                readtask.Wait();

                // The full response body is appended, which the failure checks below search.
                transaction.TransactionResult += string.Format("({0} {1}) {2}", (int)clienttask.Result.StatusCode, clienttask.Result.ReasonPhrase, readtask.Result);

                if (clienttask.Result.IsSuccessStatusCode)
                {
                    var response = JsonConvert.DeserializeObject<PurchaseResponseVECASHDto>(readtask.Result);
                                       
                    transaction.TransactionId = response.id.ToString();
                    transaction.BadgeNum = response.accountToken;
                    // A new AccountInfo replaces the old one, keeping only balance and the
                    // holder's contact details and preferences from the response.
                    transaction.StoredValueInfo = new AccountInfo
                    { 
                        Balance = Convert.ToDecimal(response.currentBalance),
                        Email = response.accountHolder.Email,
                        PhoneNumber = response.accountHolder.PhoneNumber,
                        isEmailChecked = response.accountHolder.UseEmail,
                        isSMSChecked = response.accountHolder.UsePhone
                    };

                    logger.Info(string.Format("StoredValuePurchase Success: New Available Balance: {0}", response.totalAmount));

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    // Sale rows are saved before the transaction, as in the zero-total branch of
                    // ProcessTransaction.
                    creditHandlerService.SaveSalesToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    logger.Error("StoredVECASHCardPurchase Error: " + readtask.Result);

                    // The checks search the whole accumulated TransactionResult, so matching text
                    // from an earlier step also counts; insufficient funds is tested first, then
                    // an unknown token, which flags the card as not registered.
                    if (transaction.TransactionResult.Contains("Insufficient funds"))
                    {
                        transaction.InsufficientFunds = true;
                    }
                    else if (transaction.TransactionResult.Contains("Invalid account token"))
                    {
                        transaction.IsNotRegistered = true;
                    }
                    else if (clienttask.Result.StatusCode == HttpStatusCode.BadRequest || clienttask.Result.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        is400Error = true;
                        logger.Error(string.Format("VeCashCard Reset Pin- Error: ({0} {1})", clienttask.Result, (int)clienttask.Result.StatusCode));
                    }
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// This client offers no promotion codes.
        /// </summary>
        public bool HasPromotionCodes()
        {
            return false;
        }
        /// <summary>
        /// Fixed capability answers for this client; they do not depend on configuration.
        /// </summary>
        public bool HasFingerprint()
        {
            return true;
        }
        public bool HasOfflineCC()
        {
            return true;
        }

        public bool HasNFC()
        {
            return true;
        }

        /// <summary>
        /// Returns false for this client.
        /// </summary>
        public bool DeviceDriven()
        {
            return false;
        }

        /// <summary>
        /// Percent-encodes a query value, turning null into an empty value: "a b+c" becomes
        /// "a%20b%2Bc".
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// True only while isVECard is set, i.e. after a prefixed barcode scan or any stored-value
        /// call, until IsBarcodePayment resets it.
        /// </summary>
        public bool HasAccountManagement()
        {
            if(isVECard)
            {
                return true;
            }
            return false;
        }

    }
}
