/*
 * Processes kiosk payment transactions against two kinds of remote service: stored-value account
 * endpoints reached with JSON over HTTP, and a SOAP credit gateway used for card verify,
 * authorization, sale, reversal, batching and batch close. ProcessTransaction is the entry point.
 * It picks a handler by TransactionType and, for stored-value work, by whether the card number
 * starts with the configured cash-card prefix. Each handler builds its request, keeps a copy in
 * TransactionRequest, appends the reply to TransactionResult, sets Status and persists through
 * creditHandlerService. The HTTP handlers share one lazily built HttpClient and the isVECard flag,
 * which must be set before a request is built.
 */
namespace Service.CreditHandler
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using NLog;
    using DataModel;
    using Service.CreditHandler.HeartlandPortico;
    using Service.Configuration;
    using Service.Configuration.Enums;
    using Service.Device;

    /// <summary>
    /// Several fields (isVECard, isUSAT, uri, client) are written during one call and read by a
    /// later one. Interleaved calls on one instance would therefore see each other's values.
    /// </summary>
    public class Heartland : ICreditHandlerClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Display name for the stored-value card, read once from configuration in the constructor.
        /// </summary>
        public string StoredValueName { get; private set; }

        /// <summary>
        /// Configured kiosk name, sent as device_serial_number in the purchase, reload and reversal
        /// messages.
        /// </summary>
        private string kioskName;

        /// <summary>
        /// If true Heartland is enabled to accept offline transactions
        /// </summary>
        private bool offlineCC;

        /// <summary>
        /// A flag to indicate if this is a VECard transaction
        /// </summary>
        public bool isVECard;

        /// <summary>
        /// A flag to indicate if this is a USAT transaction
        /// </summary>
        public bool isUSAT;

        /// <summary>
        /// Overwritten on every GetClientRequest call with the base address of whichever service
        /// isVECard selects. Its last value also appears in GetClientRequest's error log.
        /// </summary>
        string uri;
        /// <summary>
        /// Bearer token for the isVECard service. It is read once at construction, so a changed
        /// setting only reaches a new instance.
        /// </summary>
        string webToken;
        /// <summary>
        /// Created on first use inside GetClientRequest and reused for every later HTTP call. Each
        /// stored-value handler calls GetClientRequest before client.SendAsync, and that order
        /// keeps this field non-null when it is used.
        /// </summary>
        HttpClient client;
        CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Six-digit card-number prefix with special handling. Numbers starting with it are sent as
        /// "quadbb~" plus their first 15 characters, and GetCardDataType classifies swipes with
        /// this bin as loyalty cards.
        /// </summary>
        private static string QUADPREFIX = "585710";
        /// <summary>
        /// Configuration is read again on many calls, so service URIs, gateway credentials and the
        /// cash-card prefix can change without creating a new instance.
        /// </summary>
        IConfigurationService configurationService;
        ICreditHandlerService creditHandlerService;

        /// <summary>
        /// Only four settings are captured here. Everything else (URIs, gateway credentials,
        /// cash-card prefix, encryption version) is looked up at the moment of use. offlineCC is
        /// read with false passed as the default value.
        /// </summary>
        public Heartland(IConfigurationService configurationService, ICreditHandlerService creditHandlerService)
        {
            StoredValueName = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_STOREDVALUENAME);

            kioskName = configurationService.GetValue(SettingNames.NAME);

            offlineCC = configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINECREDITCARDSALES, false);

            webToken = configurationService.GetValue(SettingNames.STOREDVALUECARD_WEBTOKEN);

            this.configurationService = configurationService;
            this.creditHandlerService = creditHandlerService;
        }

        /// <summary>
        /// Builds a new SOAP client on every call: SOAP 1.2 text encoding over an HTTPS transport,
        /// with buffer and message limits raised to int.MaxValue so large gateway replies are not
        /// rejected for size. Returns null when the gateway URI setting is empty or construction
        /// throws. SendMessage then yields null as well, and callers that read response.Ver10 fail
        /// inside their own try blocks.
        /// </summary>
        public HeartlandPortico.PosGatewayInterfaceClient GetClient()
        {
            HeartlandPortico.PosGatewayInterfaceClient client = null;

            try
            {
                string uri = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_URI);

                if (!string.IsNullOrEmpty(uri))
                {
                    // SecurityProtocol is process-wide. This assignment restricts every
                    // ServicePointManager-based connection in the process to TLS 1.2, not only
                    // this client.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    var transport = new HttpsTransportBindingElement();
                    transport.MaxBufferSize = int.MaxValue;
                    transport.MaxReceivedMessageSize = int.MaxValue;

                    var encoding = new TextMessageEncodingBindingElement();
                    encoding.MessageVersion = MessageVersion.Soap12;

                    // Encoding is listed before transport because a WCF CustomBinding requires its
                    // transport element to be last.
                    var bind = new CustomBinding(encoding, transport);

                    var endpoint = new EndpointAddress(uri);

                    client = new HeartlandPortico.PosGatewayInterfaceClient(bind, endpoint);
                }
                else
                {
                    logger.Error("Heartland missing credentials necessary to connect to service");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while Creating Heartland client");
            }

            return client;
        }

        /// <summary>
        /// Chooses base address, query string and Authorization header from isVECard. When false,
        /// it uses the plain URI setting and a raw token header plus an Accept of JSON. When true,
        /// it uses the cash-card URI and "Bearer " plus webToken. It also creates the shared
        /// HttpClient on first use. Returns null if building the message throws; the caller's
        /// SendAsync then throws on the null request, and its catch logs it.
        /// </summary>
        public HttpRequestMessage GetClientRequest(HttpMethod method, string action, Dictionary<string, string> queryString = null)
        {
            HttpRequestMessage requestMessage = null;
            Uri requestUri;
            StringBuilder paramUri = new StringBuilder();

            if (!isVECard)
            {
                uri = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTURI);

                // Ensures exactly one slash between base and action, since actions on this path
                // have no leading slash. A base of "api" with action "migrate/load" becomes
                // "api/migrate/load".
                if (!uri.EndsWith("/"))
                {
                    uri += "/";
                }

                requestUri = new Uri(uri + action);
            }
            else
            {
                // No slash is added on this path. The actions passed here begin with one, such as
                // "/sales" or "/Accounts/...".
                uri = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_URI);

                // api-version=3.1 only reaches the URI when the caller passes queryString; with
                // null, the URI is just base plus action. If queryString also has an "api-version"
                // key, ToDictionary throws on the duplicate. That code runs before the try, so the
                // exception reaches the caller.
                Dictionary<string, string> defaultQueryString = new Dictionary<string, string>() { { "api-version", "3.1" } };

                if (queryString != null)
                {
                    defaultQueryString = defaultQueryString.Concat(queryString).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    bool isFirst = true;

                    // Writes "?" before the first pair and "&" before each later one, escaping
                    // keys and values. For example, {"api-version":"3.1","q":"a b"} yields
                    // "?api-version=3.1&q=a%20b".
                    foreach (var param in defaultQueryString)
                    {
                        if (!isFirst)
                        {
                            paramUri.Append("&");
                        }
                        else
                        {
                            paramUri.Append("?");
                        }

                        paramUri.AppendFormat("{0}={1}", Uri.EscapeDataString(param.Key), Uri.EscapeDataString(param.Value));

                        isFirst = false;
                    }
                }

                requestUri = new Uri(uri + action + paramUri.ToString());
            }

            try
            {
                string authCode = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTTOKEN);

                // The first request builds the HttpClient with gzip and deflate decompression, and
                // later requests reuse it. The one-minute DNS refresh, together with the
                // one-minute connection lease below, makes the long-lived client re-resolve host
                // names and recycle connections.
                if (client == null)
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

                    var httpClientHandler = new HttpClientHandler();
                    httpClientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                    client = new HttpClient(httpClientHandler);
                }

                requestMessage = new HttpRequestMessage(method, requestUri);

                if (!isVECard)
                {
                    requestMessage.Headers.Add("Authorization", authCode);
                    requestMessage.Headers.Add("Accept", "application/json");
                }
                else
                {
                    requestMessage.Headers.Add("Authorization", "Bearer " + webToken);
                }

                // Applied to the service point of this exact URI on every request. Connections to
                // that host are closed after one minute even though the HttpClient itself lives
                // on.
                ServicePointManager.FindServicePoint(requestUri).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception occurred while creating a request " + uri + action);
            }

            return requestMessage;
        }

        /// <summary>
        /// Looks up the account with GET migrate/account/{number}, blocking on the async calls. On
        /// success, AccountInfo receives the id and available balance, plus Active, Points_Balance
        /// and Current_Balance as string attributes. On an error status, the body is parsed as a
        /// decline for logging. Either way, Status is set and the row saved. An exception is only
        /// logged and leaves Status unchanged.
        /// </summary>
        public void StoredValueAccountDetails(TransactionData transaction)
        {
            try
            {
                string number = transaction.GetStoredValueCardNumber();
                // Example: "5857101234567890123" becomes "quadbb~585710123456789", keeping the
                // first 15 characters. A number shorter than six characters, or a prefixed one
                // shorter than 15, makes Substring throw into the catch.
                if (number.Substring(0, 6) == QUADPREFIX)
                {
                    number = "quadbb~" + number.Substring(0, 15);
                }

                HttpRequestMessage request = GetClientRequest(HttpMethod.Get, "migrate/account/" + number);
                Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                // Wait blocks this thread until the reply arrives. A network failure surfaces as
                // an AggregateException, which the catch below logs.
                response.Wait();

                Task<string> message = response.Result.Content.ReadAsStringAsync();
                message.Wait();

                // Only status code, reason and body length are appended here, for example "(200
                // OK) Length:154", not the body itself.
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) Length:{message.Result.Length}";
                if (response.Result.IsSuccessStatusCode)
                {
                    // Starting at the first "{" skips any text in front of the JSON object. If the
                    // body has no "{", IndexOf returns -1 and Substring throws into the catch, so
                    // Status is not set.
                    AccountDetailsDto accountDetails = JsonConvert.DeserializeObject<AccountDetailsDto>(message.Result.Substring(message.Result.IndexOf("{")));

                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = accountDetails.account_Id,
                        Balance = accountDetails.available_balance,
                        Attributes = new Dictionary<string, string>() { { "Active", accountDetails.active.ToString() }, { "Points_Balance", accountDetails.points_balance.ToString() }, { "Current_Balance", accountDetails.current_balance.ToString() } }
                    };

                    logger.Info($"UsConnect GetAccountInfo Success: AccountId: {accountDetails.account_Id} Balance: {accountDetails.available_balance} Active: {accountDetails.active.ToString()} Points Balance: {accountDetails.points_balance}");

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    DeclinedResponseDto errorInfo = JsonConvert.DeserializeObject<DeclinedResponseDto>(message.Result.Substring(message.Result.IndexOf("{")));
                    logger.Error($"UsConnect GetAccountInfo Error: ({response.Result.StatusCode} {response.Result.ReasonPhrase}) {errorInfo.code}: {errorInfo.message}");

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"UsConnect an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: {transaction.TransactionId}");
            }
        }

        /// <summary>
        /// Same flow as StoredValueAccountDetails, but against the isVECard service's
        /// /Accounts/{card}/AccountHolder resource. The success body is parsed whole, with no
        /// leading-text strip, and only Id and CurrentBalance are copied. No "quadbb~" rewrite is
        /// applied. Relies on isVECard already being true so GetClientRequest picks the cash-card
        /// URI and bearer token.
        /// </summary>
        public void StoredValueVECardAccountDetails(TransactionData transaction)
        {
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Get, $"/Accounts/{transaction.GetStoredValueCardNumber()}/AccountHolder");
                Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                Task<string> message = response.Result.Content.ReadAsStringAsync();
                message.Wait();

                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) Length:{message.Result.Length}";
                if (response.Result.IsSuccessStatusCode)
                {
                    VECashAccountDetailsDto accountDetails = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(message.Result);

                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = accountDetails.Id.ToString(),
                        Balance = (decimal)accountDetails.CurrentBalance
                    };

                    logger.Info($"UsConnect GetAccountInfo Success: AccountId: {transaction.GetStoredValueCardNumber()} Balance: {accountDetails.CurrentBalance}");

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    DeclinedResponseDto errorInfo = JsonConvert.DeserializeObject<DeclinedResponseDto>(message.Result.Substring(message.Result.IndexOf("{")));
                    logger.Error($"UsConnect GetAccountInfo Error: ({response.Result.StatusCode} {response.Result.ReasonPhrase}) {errorInfo.code}: {errorInfo.message}");

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"UsConnect an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: {transaction.TransactionId}");
            }
        }

        /// <summary>
        /// A Ping test
        /// </summary>
        /// <param name="transaction"></param>
        public Dictionary<string, string> StoredValueAccountDetailsNetwork(TransactionData transaction)
        {
            // Any completed HTTP exchange, whatever its status code, yields {"Pass":"Pass"}. Only
            // an exception yields a "False" entry. Because Wait wraps failures, the message is
            // taken from the innermost of up to two nested InnerExceptions, falling back outward
            // to the top-level message. The prefix rewrite used by StoredValueAccountDetails is
            // not applied here.
            Dictionary<string, string> message = new Dictionary<string, string>();
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Get, "migrate/account/" + transaction.GetStoredValueCardNumber());
                Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                Task<string> result = response.Result.Content.ReadAsStringAsync();
                result.Wait();

                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) Length:{result.Result.Length}";
                message.Add("Pass", "Pass");
            }
            catch (Exception e)
            {
                message.Add("False", e.InnerException?.InnerException?.Message ?? e.InnerException?.Message ?? e.Message);
            }

            return message;
        }

        /// <summary>
        /// This will send a purchase request for funds against the passed in account number
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValuePurchase(TransactionData transaction)
        {
            // Sends POST migrate/purchase with one ItemDto per sale item. On success, it stores
            // the new balances and records the sale with SaveSalesToDB before SaveToDB. On a
            // decline, any "Insufficient Funds" text in the appended reply sets InsufficientFunds
            // before the FAILURE row is saved. Exceptions are only logged and leave Status as it
            // was.
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/purchase");

                // Each item's price folds in deposit, discount and fee. Tax is that unit price
                // times each of the four rates, summed and rounded to cents away from zero;
                // quantity is sent separately and applied to neither. Example: Price 2.00, Deposit
                // 0.10, Discount 0.20, Fee 0.05 gives 1.95, and rates 0.06 and 0.01 give 0.117 +
                // 0.0195 = 0.1365, which rounds to 0.14. When the rates sum to 0 or less, tax is
                // 0.
                ItemDto[] items = transaction.Sale.SaleItems.Select(x => new ItemDto()
                {
                    barcode = x.ScannedBarcode,
                    price = x.Price + x.Deposit - x.Discount + x.Fee,
                    deposit = x.Deposit,
                    description = x.ProductName,
                    tax = (x.TaxRate1 + x.TaxRate2 + x.TaxRate3 + x.TaxRate4) > 0 ? Math.Round(((x.Price + x.Deposit - x.Discount + x.Fee) * x.TaxRate1) + ((x.Price + x.Deposit - x.Discount + x.Fee) * x.TaxRate2) + ((x.Price + x.Deposit - x.Discount + x.Fee) * x.TaxRate3) + ((x.Price + x.Deposit - x.Discount + x.Fee) * x.TaxRate4), 2, MidpointRounding.AwayFromZero) : 0,
                    quantity = x.Quantity
                }).ToArray();

                // An existing TransactionId2 is kept, so a retried purchase sends the same
                // external_reference_id. A new GUID is made only when none is set yet.
                if (String.IsNullOrEmpty(transaction.TransactionId2))
                {
                    transaction.TransactionId2 = Guid.NewGuid().ToString();
                }

                string cardNumber = transaction.GetStoredValueCardNumber();

                PurchaseDto purchaseMessage = new PurchaseDto()
                {
                    device_serial_number = this.kioskName,
                    external_reference_id = transaction.TransactionId2,
                    items = items
                };

                // Numbers with QUADPREFIX go in account_info, in the same "quadbb~" form used for
                // account lookups. All other numbers go in card_number, so exactly one of the two
                // fields carries the card in the sent request.
                if(cardNumber.Substring(0, 6) == QUADPREFIX)
                {
                    purchaseMessage.account_info = "quadbb~" + cardNumber.Substring(0, 15);
                }
                else
                {
                    purchaseMessage.card_number = cardNumber;
                }

                // StringContent encodes the JSON now. The masking that follows therefore changes
                // only the copy saved in TransactionRequest, not the bytes sent.
                request.Content = new StringContent(JsonConvert.SerializeObject(purchaseMessage), Encoding.UTF8, "application/json");

                // The placeholder records whether the card came from a barcode or a swipe. For
                // prefixed cards, account_info is then rebuilt from that placeholder, giving for
                // example "quadbb~**** CARD_SWIPE ****", and the stored copy also carries the
                // placeholder in card_number.
                purchaseMessage.card_number = !String.IsNullOrEmpty(transaction.Barcode) && transaction.Barcode.Length > 0 ? "**** BARCODE ****" : "**** CARD_SWIPE ****";

                if (!String.IsNullOrEmpty(purchaseMessage.account_info))
                {
                    purchaseMessage.account_info = "quadbb~" + purchaseMessage.card_number;
                }

                transaction.TransactionRequest = JsonConvert.SerializeObject(purchaseMessage);

                Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                Task<string> message = response.Result.Content.ReadAsStringAsync();
                message.Wait();

                // Unlike the account lookup, the full reply body is appended here. That body is
                // the text the Insufficient Funds check below searches.
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {message.Result}";
                if (response.Result.IsSuccessStatusCode)
                {
                    // The service's transaction_id replaces TransactionId. StoredValueReversal
                    // later sends this value as original_external_reference_id.
                    PurchaseResponseDto responseMessage = JsonConvert.DeserializeObject<PurchaseResponseDto>(message.Result.Substring(message.Result.IndexOf("{")));
                    transaction.TransactionId = responseMessage.transaction_id.ToString();

                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = responseMessage.account_id,
                        Balance = responseMessage.new_available_balance,
                        Attributes = new Dictionary<string, string>() { { "Points_Balance", responseMessage.new_points_balance.ToString() } }
                    };

                    logger.Info($"StoredValuePurchase Success: AccountId: {responseMessage.account_id} New Available Balance: {responseMessage.new_available_balance}  New Points Balance: {responseMessage.new_points_balance}");

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    // The sale is recorded before the transaction row is saved, and only on the
                    // success path.
                    creditHandlerService.SaveSalesToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    DeclinedResponseDto errorInfo = JsonConvert.DeserializeObject<DeclinedResponseDto>(message.Result.Substring(message.Result.IndexOf("{")));
                    logger.Error($"StoredValuePurchase Error: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {errorInfo.code}: {errorInfo.message}");

                    if(transaction.TransactionResult.Contains("Insufficient Funds"))
                    {
                        transaction.InsufficientFunds = true;
                    }

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");
            }
        }

        /// <summary>
        /// This will send a purchase request for funds against the passed in account number
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValueVECardPurchase(TransactionData transaction)
        {
            // Posts to /sales on the isVECard service with a PurchaseVECashDto. It carries a fresh
            // GUID as id, the card as accountToken, the kiosk NAME setting as equipmentId and the
            // sale's GrandTotal as totalAmount. Unlike StoredValuePurchase, the request is stored
            // as sent and the success body is parsed whole. A decline is logged as raw text
            // without setting InsufficientFunds. Success sets TransactionId from the reply's id
            // and BadgeNum from its accountToken.
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "/sales");

                ItemDto[] items = transaction.Sale.SaleItems.Select(x => new ItemDto()
                {
                    barcode = x.ScannedBarcode,
                    price = x.Price - x.Discount + x.Fee,
                    deposit = x.Deposit,
                    description = x.ProductName,
                    tax = (x.TaxRate1 + x.TaxRate2 + x.TaxRate3 + x.TaxRate4) > 0 ? Math.Round(((x.Price - x.Discount + x.Fee) * x.TaxRate1) + ((x.Price - x.Discount + x.Fee) * x.TaxRate2) + ((x.Price - x.Discount + x.Fee) * x.TaxRate3) + ((x.Price - x.Discount + x.Fee) * x.TaxRate4), 2, MidpointRounding.AwayFromZero) : 0,
                    quantity = x.Quantity
                }).ToArray();

                if (String.IsNullOrEmpty(transaction.TransactionId2))
                {
                    transaction.TransactionId2 = Guid.NewGuid().ToString();
                }

                PurchaseVECashDto purchaseMessage = new PurchaseVECashDto()
                {
                    id = Guid.NewGuid(),
                    accountToken = transaction.GetStoredValueCardNumber(),
                    equipmentId = configurationService.GetValue(SettingNames.NAME),
                    saleType = "SALE",
                    totalAmount = transaction.Sale.GrandTotal,
                    transactionDate = transaction.TransactionDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };

                request.Content = new StringContent(JsonConvert.SerializeObject(purchaseMessage), Encoding.UTF8, "application/json");
                transaction.TransactionRequest = JsonConvert.SerializeObject(purchaseMessage);

                Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                Task<string> message = response.Result.Content.ReadAsStringAsync();
                message.Wait();

                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {message.Result}";
                if (response.Result.IsSuccessStatusCode)
                {
                    PurchaseResponseVECASHDto responseMessage = JsonConvert.DeserializeObject<PurchaseResponseVECASHDto>(message.Result);
                    transaction.TransactionId = responseMessage.id.ToString();
                    transaction.BadgeNum = responseMessage.accountToken;

                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        Balance = Convert.ToDecimal(responseMessage.currentBalance)
                    };

                    logger.Info($"StoredValuePurchase Success: New Available Balance: {responseMessage.totalAmount}");

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    // As on the other purchase path, the sale is recorded before the transaction
                    // row is saved.
                    creditHandlerService.SaveSalesToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    logger.Error("StoredVECASHCardPurchase Error: " + message.Result);
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");
            }
        }

        /// <summary>
        /// This will load value against the stored value account
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValueLoad(TransactionData transaction)
        {
            // Loads value onto a stored-value card. A cash load is sent right away. A card load
            // depends on a separate credit sale held in ReloadTransaction: the first call creates
            // and submits that child, and the load is sent only once the child's Status is
            // SUCCESS. A zero or negative ReloadAmount fails and saves the transaction. An
            // exception is only logged.
            try
            {
                if (transaction.ReloadAmount > 0)
                {
                    // The child is created only once. On a later call for the same transaction,
                    // the existing ReloadTransaction is reused and only its Status is checked
                    // again.
                    if (transaction.ReloadTransaction == null)
                    {
                        // The Any test uses the CardType values the swipes already carry.
                        // GetCardDataType then reclassifies every swipe from its masked track, and
                        // the child receives only the swipes that are credit cards after that
                        // reclassification.
                        if (transaction.CardSwipes.Where(x => x.CardType == Device.CardType.CreditCard).Any())
                        {
                            transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                            // The child is a StoredValuePurchase with one SaleItem priced at
                            // ReloadAmount and quantity 1. It starts as SUBMITTED and inherits the
                            // parent's Offline flag.
                            transaction.ReloadTransaction = new TransactionData()
                            {
                                CardSwipes = transaction.CardSwipes.Where(x => x.CardType == Device.CardType.CreditCard).ToList(),
                                Status = CreditHandlerTransactionStatus.SUBMITTED,
                                TransactionMethod = TransactionMethod.Software,
                                Sale = new Sale()
                                {
                                    TransactionDate = DateTime.Now,
                                    PaymentTypeId = DataModel.PaymentTypes.CreditCard,
                                    GrandTotal = transaction.ReloadAmount,
                                    SaleItems = new List<SaleItem>() { new SaleItem() { Price = transaction.ReloadAmount, Quantity = 1, ProductName = "Heartland - Stored Value Reload", ProductCode = "StoredValueReload" } }
                                },
                                TransactionType = TransactionType.StoredValuePurchase,
                                ReloadAmount = transaction.ReloadAmount,
                                Offline = transaction.Offline,
                            };

                            // Saving first gives the child its database Id, which is copied into
                            // ReloadTransactionId. The parent's Sale is replaced by the child's
                            // reload sale before the child is submitted, and the child's Status is
                            // examined right after that call.
                            transaction.ReloadTransaction.Id = creditHandlerService.SaveToDB(transaction.ReloadTransaction);

                            transaction.ReloadTransactionId = transaction.ReloadTransaction.Id;
                            transaction.Sale = transaction.ReloadTransaction.Sale;

                            creditHandlerService.SubmitTransaction(transaction.ReloadTransaction);
                        }
                    }

                    bool processed = false;

                    if (string.IsNullOrEmpty(transaction.TransactionId2))
                    {
                        transaction.TransactionId2 = Guid.NewGuid().ToString();
                    }

                    ReloadDto reloadMessage = new ReloadDto()
                    {
                        card_number = transaction.GetStoredValueCardNumber(),
                        external_reference_id = transaction.TransactionId2, // Should be unique but the same on subsequent transactions if the previous attempt timed out or had a technical problem
                        amount = transaction.ReloadAmount,
                        device_serial_number = this.kioskName,
                    };

                    // Cash: sent now with load_type "cash". Otherwise, a child whose Status is not
                    // FAILURE gets load_type "card" and is sent only when that Status is SUCCESS;
                    // if offline credit sales are enabled, a still-pending child is marked Offline
                    // instead. A missing or failed child fails this load. In the pending case
                    // nothing is sent or saved here, and ProcessTransaction turns a PROCESSING
                    // status back into SUBMITTED.
                    if (transaction.TransactionMethod == TransactionMethod.Cash)
                    {
                        reloadMessage.load_type = "cash";

                        processed = true;
                    }
                    else
                    {
                        if (transaction.ReloadTransaction != null && transaction.ReloadTransaction.Status != CreditHandlerTransactionStatus.FAILURE)
                        {
                            reloadMessage.load_type = "card";

                            if (transaction.ReloadTransaction.Status == CreditHandlerTransactionStatus.SUCCESS)
                            {
                                processed = true;

                                logger.Info($"Heartland Reload: ID:{transaction.Id} Dependent Credit Card Transaction has been approved ID:{transaction.ReloadTransactionId} Amount:{transaction.ReloadTransaction.ReloadAmount:c}");
                            }
                            else if (offlineCC)
                            {
                                transaction.ReloadTransaction.Offline = true;
                            }
                        }
                        else
                        {
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            // ReloadTransaction?.Id prints empty when no child exists, for example
                            // for a card load with no credit card swipe.
                            transaction.TransactionResult += $"Heartland Reload Failure: Dependent CreditSale transaction ID:({transaction.ReloadTransaction?.Id}) failure";

                            creditHandlerService.SaveToDB(transaction);
                        }
                    }

                    if (processed)
                    {
                        // SendReload sets the final Status and saves the row; StoredValueLoad does
                        // neither on this path.
                        this.SendReload(transaction, reloadMessage);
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
            }
        }

        /// <summary>
        /// This will load value to the stored value account
        /// </summary>
        /// <param name="transaction"></param>
        public void SendReload(TransactionData transaction, ReloadDto reload)
        {
            // Posts the ReloadDto to migrate/load. As in StoredValuePurchase, the JSON is encoded
            // before card_number is replaced with a barcode or swipe placeholder, so only the
            // stored TransactionRequest is masked. The caller's ReloadDto is changed in place. On
            // success, the new balance and transaction_id are recorded and SaveReloadToDB runs
            // before SaveToDB. On an error status, the decline is logged and a FAILURE row saved.
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/load");

                request.Content = new StringContent(JsonConvert.SerializeObject(reload), Encoding.UTF8, "application/json");

                reload.card_number = !String.IsNullOrEmpty(transaction.Barcode) && transaction.Barcode.Length > 0 ? "**** BARCODE ****" : "**** CARD_SWIPE ****";
                transaction.TransactionRequest = JsonConvert.SerializeObject(reload);

                Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                Task<string> message = response.Result.Content.ReadAsStringAsync();
                message.Wait();

                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {message.Result}";
                if (response.Result.IsSuccessStatusCode)
                {
                    PurchaseResponseDto responseMessage = JsonConvert.DeserializeObject<PurchaseResponseDto>(message.Result.Substring(message.Result.IndexOf("{")));

                    logger.Info($"Heartland Reload Success: AccountId: {responseMessage.account_id} New Available Balance: {responseMessage.new_available_balance}  New Points Balance: {responseMessage.new_points_balance}");

                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = responseMessage.account_id,
                        Balance = responseMessage.new_available_balance
                    };

                    transaction.TransactionId = responseMessage.transaction_id.ToString();

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveReloadToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    DeclinedResponseDto errorInfo = JsonConvert.DeserializeObject<DeclinedResponseDto>(message.Result.Substring(message.Result.IndexOf("{")));
                    logger.Error($"Heartland Reload Failure: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase})  {errorInfo.code}: {errorInfo.message}");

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
        /// Send a promo code to redeem on the system
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValueRedeemPromoCode(TransactionData transaction)
        {
            // Does nothing when PromoCode is empty: no request, no status change, no save. Unlike
            // the other stored-value handlers, an exception here also marks the transaction
            // FAILURE, notes it in TransactionResult and saves it.
            try
            {
                if (!String.IsNullOrEmpty(transaction.PromoCode))
                {
                    HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/redeem/promotion");

                    // Exactly one identifier is sent. With a barcode present, oan carries it and
                    // card is null; otherwise card carries the stored-value card number.
                    // NullValueHandling.Ignore drops the null field, so the JSON holds only one of
                    // the two keys.
                    RedeemPromoCodeDto redeemPromoCodeMessage = new RedeemPromoCodeDto()
                    {
                        promo_code = transaction.PromoCode,
                        card = String.IsNullOrEmpty(transaction.Barcode) ? transaction.GetStoredValueCardNumber() : null,
                        oan = !String.IsNullOrEmpty(transaction.Barcode) ? transaction.Barcode : null
                    };

                    request.Content = new StringContent(JsonConvert.SerializeObject(redeemPromoCodeMessage, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");

                    // Sanitize request data prior arriving in CreditHandlerTransaction:TransactionRequest
                    redeemPromoCodeMessage.card = "**** CARD_SWIPE ****";
                    redeemPromoCodeMessage.oan = "**** BARCODE ****";
                    // Both fields hold placeholders here, so the stored request shows "card" and
                    // "oan" keys even though only one was sent.
                    transaction.TransactionRequest = JsonConvert.SerializeObject(redeemPromoCodeMessage);

                    Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    response.Wait();

                    Task<string> message = response.Result.Content.ReadAsStringAsync();
                    message.Wait();

                    transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {message.Result}";

                    if (response.Result.IsSuccessStatusCode)
                    {
                        // The success body is parsed whole, without the leading-text strip used
                        // for declines. Redeemed_Credit is kept as a string attribute beside the
                        // new balance.
                        RedeemPromoCodeResponseDto responseMessage = JsonConvert.DeserializeObject<RedeemPromoCodeResponseDto>(message.Result);

                        logger.Info($"Heartland Reload Success: Redeemed Code: {responseMessage.redeemed_code} Redeemed Credit: {responseMessage.redeemed_credit} New Balance: {responseMessage.new_balance}");

                        transaction.StoredValueInfo = new AccountInfo()
                        {
                            Balance = responseMessage.new_balance,
                            Attributes = new Dictionary<string, string>() {{ "Redeemed_Credit", responseMessage.redeemed_credit.ToString() }}
                        };

                        transaction.TransactionId = responseMessage.transaction_id.ToString();

                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        creditHandlerService.SaveToDB(transaction);
                    }
                    else
                    {
                        DeclinedResponseDto errorInfo = JsonConvert.DeserializeObject<DeclinedResponseDto>(message.Result.Substring(message.Result.IndexOf("{")));
                        logger.Error($"StoredValueRedeemPromoCode Error: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase})  {errorInfo.code}: {errorInfo.message}");

                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValueRedeemPromoCode Error - An unhandled exception has occurred while trying to redeem a promo code");

                transaction.TransactionResult += $"Error - An unhandled exception has occurred while trying to redeem a promo code";
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Reverses a prior stored value purchase by its transaction id
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValueReversal(TransactionData transaction)
        {
            // Reverses a stored-value purchase identified by TransactionId, which
            // StoredValuePurchase set from the service's transaction_id. Nothing happens when
            // TransactionId is empty. On success, TransactionId is overwritten with the reversal's
            // own transaction_id. An exception marks the transaction FAILURE and saves it.
            try
            {
                if (!String.IsNullOrEmpty(transaction.TransactionId))
                {
                    HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/reversal");

                    // A new TransactionId2 is generated on every call, so each reversal attempt
                    // carries its own external_reference_id.
                    transaction.TransactionId2 = Guid.NewGuid().ToString();

                    ReversalDto reversalMessage = new ReversalDto()
                    {
                        external_reference_id = transaction.TransactionId2,
                        original_external_reference_id = transaction.TransactionId,
                        original_transaction_type = "purchase",
                        device_serial_number = this.kioskName
                    };

                    // The message has no card data, so the same JSON string is stored and sent.
                    // Ignoring nulls omits any field left unset.
                    transaction.TransactionRequest = JsonConvert.SerializeObject(reversalMessage, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                    request.Content = new StringContent(transaction.TransactionRequest, Encoding.UTF8, "application/json");

                    Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    response.Wait();

                    Task<string> message = response.Result.Content.ReadAsStringAsync();
                    message.Wait();

                    transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {message.Result}";

                    if (response.Result.IsSuccessStatusCode)
                    {
                        ReversalResponseDto responseMessage = JsonConvert.DeserializeObject<ReversalResponseDto>(message.Result);

                        logger.Info($"Reversal Success: TXID: {responseMessage.transaction_id} Transaction Amount: {responseMessage.net_transaction_amount} New Balance: {responseMessage.new_available_balance}");

                        transaction.TransactionId = responseMessage.transaction_id.ToString();

                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        creditHandlerService.SaveToDB(transaction);
                    }
                    else
                    {
                        DeclinedResponseDto errorInfo = JsonConvert.DeserializeObject<DeclinedResponseDto>(message.Result.Substring(message.Result.IndexOf("{")));
                        logger.Error($"StoredValueReversal Error: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase})  {errorInfo.code}: {errorInfo.message}");

                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValueReversal Error - An unhandled exception has occurred");

                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Stores Token from Heartland into DB for Reuse
        /// </summary>
        /// <param name="transaction"></param>
        public void RegisterToken(TransactionData transaction)
        {
            // Makes no remote call. When StoredValueInfo is present, for example one filled by
            // StoredValueAccountDetails, the card number itself becomes Token and the transaction
            // is saved as SUCCESS. Without StoredValueInfo nothing changes and nothing is saved.
            try
            {
                if (transaction.StoredValueInfo != null)
                {
                    logger.Info($"USConnect Register Token: {transaction.Id} Success");

                    transaction.Token = transaction.GetStoredValueCardNumber();
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "USConnect an unhandled exception has occurred while trying to RegisterToken on Transaction:" + transaction.TransactionId);

                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Unregisters a stored token for Heartland
        /// </summary>
        /// <param name="transaction"></param>
        public void UnregisterToken(TransactionData transaction)
        {
            // Also local only. When both StoredValueInfo and Token are present, it saves the
            // transaction as SUCCESS and leaves Token as it is; otherwise nothing is saved.
            try
            {
                if (transaction.StoredValueInfo != null && transaction.Token != null)
                {
                    logger.Info($"USConnect Unregister Token: {transaction.Id} Success");

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "USConnect an unhandled exception has occurred while trying to Unregister token on Transaction:" + transaction.TransactionId);

                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Wraps one gateway transaction in a Ver10 request whose header credentials come from
        /// configuration on every call, and sends it through a client built fresh by GetClient.
        /// Setup errors are logged. DoTransaction runs after the try, so a transport fault
        /// propagates to the caller's own catch, and with no client the result is null.
        /// </summary>
        HeartlandPortico.PosResponse SendMessage(HeartlandPortico.PosRequestVer10Transaction transaction, long clientTxnId = 0)
        {
            HeartlandPortico.PosGatewayInterfaceClient client = null;
            HeartlandPortico.PosRequest request = null;

            try
            {
                client = GetClient();

                request = new PosRequest();

                request.Ver10 = new PosRequestVer10();

                request.Ver10.Header = new PosRequestVer10Header();
                request.Ver10.Header.DeveloperID = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_DEVELOPERID);
                request.Ver10.Header.VersionNbr = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_VERSIONNBR);
                request.Ver10.Header.DeviceId = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_DEVICEID, 0);
                request.Ver10.Header.LicenseId = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_LICENSEID, 0);
                request.Ver10.Header.Password = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD);
                request.Ver10.Header.UserName = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USERNAME);
                request.Ver10.Header.SiteId = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_SITEID, 0);

                // ClientTxnId is set only for a nonzero value. CreditAuth and CreditSale pass
                // TransactionId2 here; the other gateway calls omit it.
                if (clientTxnId != 0)
                {
                    request.Ver10.Header.ClientTxnId = clientTxnId.ToString();
                }

                request.Ver10.Transaction = transaction;

                request.ToXml();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }

            return client?.DoTransaction(request);
        }

        /// <summary>
        /// Verifies the credit card account with Heartland without charging it.
        /// </summary>
        /// <param name="transaction"></param>
        public void CreditAccountVerify(TransactionData transaction)
        {
            // Classifies every swipe, takes the first credit card and sends a CreditAccountVerify
            // carrying its encrypted track 2. With no credit card swipe, nothing is sent or saved.
            // Status comes only from the header's GatewayRspCode, with 0 meaning SUCCESS.
            // GatewayTxnId is stored as TransactionId in both outcomes. A null response makes the
            // Ver10 read throw into the catch, which only logs.
            try
            {
                logger.Info($"Credit Account Verify: Transaction: {transaction.Id} Attempt: {transaction.NumberOfAttempts}");

                transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                CardData cardData = transaction.CardSwipes.Where(x => x.CardType == Device.CardType.CreditCard).FirstOrDefault();
                
                if (cardData != null)
                {
                    PosRequestVer10Transaction portico = new PosRequestVer10Transaction();
                    portico.ItemElementName = ItemChoiceType1.CreditAccountVerify;

                    PosCreditAccountVerifyReqType message = new PosCreditAccountVerifyReqType();

                    message.Block1 = new CreditAccountVerifyBlock1Type();
                    message.Block1.CardData = new CardDataType();
                    message.Block1.CardData.EncryptionData = SetEncryptionData(cardData);

                    CardDataTypeTrackData track2 = new CardDataTypeTrackData();
                    track2.Value = cardData.Track2;
                    // Contactless reads are reported as proximity and all others as swipe.
                    // methodSpecified must be true, or XmlSerializer omits the optional method
                    // attribute.
                    track2.method = cardData.Contactless ? CardDataTypeTrackDataMethod.proximity : CardDataTypeTrackDataMethod.swipe;
                    track2.methodSpecified = true;
                    message.Block1.CardData.Item = track2;

                    portico.Item = message;

                    // The request XML is stored before sending, so the row keeps it even if the
                    // gateway call fails.
                    transaction.TransactionRequest = portico.ToXml();

                    PosResponse response = SendMessage(portico);

                    transaction.TransactionResult += response.ToXml();

                    if (response.Ver10.Header.GatewayRspCode != 0)
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                        logger.Info($"Credit Account Verify: Transaction - Error: {transaction.Id} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");
                    }
                    else
                    {
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    }

                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();
                    creditHandlerService.SaveToDB(transaction);

                    logger.Info($"Heartland CreditAccountVerify ResponseMessage: {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Heartland Error: an unhandled exception has occurred while trying to CreditAccountVerify on Transaction:{transaction.Id}");
            }
        }

        /// <summary>
        /// This message wil retrieve the encryption data needed for Heartland
        /// </summary>
        /// <param name="cardData"></param>
        /// <returns></returns>
        EncryptionDataType SetEncryptionData(CardData cardData)
        {
            // Version comes from the encryption version setting. "02" sends the card's
            // KeyTransmissionBlock as KTB and "03" sends its KeySerialNumber as KSN, each only
            // when present. Any other version, or a missing value, leaves both unset, so only
            // Version and the track number are sent.
            EncryptionDataType encryptionData = new EncryptionDataType();

            encryptionData.Version = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_ENCRYPTIONVERSIONTYPE);
            encryptionData.EncryptedTrackNumber = "2"; // MSR Track 2

            if (encryptionData.Version == "02" && !String.IsNullOrEmpty(cardData.KeyTransmissionBlock))
            {
                encryptionData.KTB = cardData.KeyTransmissionBlock;
            }
            else if (encryptionData.Version == "03" && !String.IsNullOrEmpty(cardData.KeySerialNumber))
            {
                encryptionData.KSN = cardData.KeySerialNumber;
            }

            return encryptionData;
        }

        /// <summary>
        /// Perform a CreditAuth which is a pre-authorization of funds with the card company, this is just for credit card sales and against a open batch
        /// </summary>
        /// <param name="transaction"></param>
        public void CreditAuth(TransactionData transaction)
        {
            // Authorizes GetGrandTotal on the first credit card swipe without settling it. A zero
            // GatewayRspCode leaves the transaction OPENAUTH, which BatchTransactions later picks
            // up and adds to the batch. The sale is recorded with SaveSalesToDB whichever way the
            // gateway answers. The catch also saves, so the row is persisted even when reading the
            // reply throws.
            try
            {
                logger.Info($"Credit Auth: Transaction: {transaction.Id} Attempt: {transaction.NumberOfAttempts}");

                transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                CardData cardData = transaction.CardSwipes.Where(x => x.CardType == Device.CardType.CreditCard).FirstOrDefault();

                if (cardData != null)
                {
                    PosRequestVer10Transaction portico = new PosRequestVer10Transaction();
                    portico.ItemElementName = ItemChoiceType1.CreditAuth;

                    HeartlandPortico.PosCreditAuthReqType message = new PosCreditAuthReqType();

                    message.Block1 = new HeartlandPortico.CreditAuthReqBlock1Type();
                    message.Block1.CardData = new CardDataType();
                    message.Block1.CardData.EncryptionData = SetEncryptionData(cardData);

                    CardDataTypeTrackData track2 = new CardDataTypeTrackData();
                    track2.Value = cardData.Track2;
                    track2.method = cardData.Contactless ? CardDataTypeTrackDataMethod.proximity : CardDataTypeTrackDataMethod.swipe;
                    track2.methodSpecified = true;
                    message.Block1.CardData.Item = track2;

                    message.Block1.Amt = transaction.GetGrandTotal();

                    portico.Item = message;

                    transaction.TransactionRequest = portico.ToXml();
                    // GenerateTimestamp supplies the id kept in TransactionId2 and sent as the
                    // header's ClientTxnId. Int64.Parse turns the string back into the long
                    // SendMessage takes; a non-numeric value would throw into the catch.
                    transaction.TransactionId2 = transaction.GenerateTimestamp().ToString();

                    PosResponse response = SendMessage(portico, Int64.Parse(transaction.TransactionId2));

                    transaction.TransactionResult += response.ToXml();

                    if (response.Ver10.Header.GatewayRspCode != 0)
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                        logger.Info($"Heartland CreditAuth: Transaction - Error: {transaction.Id} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");
                    }
                    else
                    {
                        transaction.Status = CreditHandlerTransactionStatus.OPENAUTH;

                        // The cast assumes the reply item is an AuthRspStatusType. Any other type
                        // throws InvalidCastException, and the catch below still saves the row.
                        AuthRspStatusType AuthRspElem = (AuthRspStatusType)response.Ver10.Transaction.Item;

                        logger.Info($"Heartland CreditAuth - Success: {transaction.Id} Transaction Response: {AuthRspElem.RspText} {AuthRspElem.CardType} {AuthRspElem.AuthCode} GatewayTxnId: {response.Ver10.Header.GatewayTxnId}");
                    }

                    // GatewayTxnId becomes TransactionId. BatchTransaction parses it back into a
                    // long to name this authorization in the batch.
                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();
                    creditHandlerService.SaveSalesToDB(transaction);
                    
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Heartland Error: an unhandled exception has occurred while trying to CreditAuth on Transaction:{transaction.Id}");

                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// This will send a batch of sales up
        /// </summary>
        /// <param name="transactions"></param>
        public void BatchTransactions(List<TransactionData> transactions)
        {
            try
            {
                // ToList snapshots the OPENAUTH entries before any is processed, so Status changes
                // made by BatchTransaction do not disturb the enumeration. Each BatchTransaction
                // catches its own errors, so one failing entry does not stop the rest.
                transactions.Where(x => x.Status == CreditHandlerTransactionStatus.OPENAUTH).ToList().ForEach(x => BatchTransaction(x));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Heartland - BatchTransactions - An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// This will add a sale to the open batch
        /// </summary>
        /// <param name="transaction"></param>
        public void BatchTransaction(TransactionData transaction)
        {
            // Adds an earlier authorization to the open batch by its GatewayTxnId, parsed from
            // TransactionId. A zero GatewayRspCode marks the transaction SUCCESS and anything else
            // FAILURE, and the result is saved. An exception is only logged and nothing is saved.
            try
            {
                logger.Error($"Heartland AddToBatch attempting to add Sale TransactionId: {transaction.Sale?.TransactionId} to a new/existing batch");
                
                HeartlandPortico.PosRequestVer10Transaction portico = new HeartlandPortico.PosRequestVer10Transaction();

                portico.ItemElementName = ItemChoiceType1.CreditAddToBatch;

                HeartlandPortico.PosCreditAddToBatchReqType message = new HeartlandPortico.PosCreditAddToBatchReqType();

                long gatewayTranId = 0;
                // If TransactionId does not parse as a long, the error is logged and the request
                // still goes out without GatewayTxnId being set.
                if (long.TryParse(transaction.TransactionId, out gatewayTranId))
                {
                    message.GatewayTxnId = gatewayTranId;
                }
                else
                {
                    logger.Error($"Heartland AddToBatch Error: Unable to parse GatewayTxnId from Transaction: {transaction?.TransactionId}");
                }

                portico.Item = message;

                transaction.TransactionRequest = portico.ToXml();

                PosResponse response = SendMessage(portico);

                transaction.TransactionResult += response.ToXml();

                if (response.Ver10.Header.GatewayRspCode != 0)
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                    logger.Info($"Heartland AddToBatch: Transaction - Error: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");
                }
                else
                {
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                    logger.Info($"Heartland AddToBatch Success: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg} BatchId: {response.Ver10.Header.BatchId}");
                }

                creditHandlerService.SaveToDB(transaction);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Heartland an unhandled exception has occurred while trying to GetCardInfo on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// This method will allow you to reverse a prior sale that has not already been added to a batch, it must have an existing transactionId by which to refund against.
        /// </summary>
        /// <param name="transaction"></param>
        public void CreditReversal(TransactionData transaction)
        {
            // Reverses a credit transaction for GetGrandTotal, using TransactionId as ClientTxnId.
            // A TransactionId that is not a whole number fails fast: FAILURE is saved and nothing
            // is sent. Success needs a non-null reply, GatewayRspCode 0 and a reply item whose
            // RspCode is "00"; gateway code 0 with any other RspCode still ends FAILURE. The
            // outcome text goes to ReverseTransaction before the row is saved.
            try
            {
                logger.Info($"Heartland CreditReversal attempting to reverse TransactionId: {transaction.TransactionId} to a new/existing batch");

                HeartlandPortico.PosRequestVer10Transaction portico = new HeartlandPortico.PosRequestVer10Transaction();

                portico.ItemElementName = ItemChoiceType1.CreditReversal;

                HeartlandPortico.PosCreditReversalReqType message = new HeartlandPortico.PosCreditReversalReqType();

                long clientTransactionId = 0;
                if (long.TryParse(transaction.TransactionId, out clientTransactionId))
                {
                    message.Block1 = new HeartlandPortico.CreditReversalReqBlock1Type();
                    message.Block1.ClientTxnId = clientTransactionId.ToString();
                }
                else
                {
                    logger.Error($"Heartland CreditReversal Error: Unable to parse GatewayTxnId from Sale TransactionId: {transaction.Sale?.TransactionId}");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    return;
                }

                // Block1 always exists here, because every path that reaches this line created it
                // in the parse branch.
                message.Block1.Amt = transaction.GetGrandTotal();

                portico.Item = message;

                transaction.TransactionRequest = portico.ToXml();

                PosResponse response = SendMessage(portico);

                transaction.TransactionResult += response.ToXml();
                
                string finalStatus = string.Empty;
                bool reversed = false;
                if (response != null)
                {
                    if (response.Ver10?.Header?.GatewayRspCode == 0)
                    {
                        if (response.Ver10?.Transaction?.Item != null)
                        {
                            var rspItem = (HeartlandPortico.AuthRspStatusType)response.Ver10.Transaction.Item;
                            if (rspItem.RspCode == "00")
                            {
                                reversed = true;
                                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                                finalStatus = $"Heartland CreditReversal: Transaction - Success: {transaction.TransactionId} GatewayTxnId: {response.Ver10.Header.GatewayTxnId}";
                                logger.Info(finalStatus);
                            }
                        }
                    }
                }

                if(!reversed)
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                    finalStatus = $"Heartland CreditReversal: Transaction - Error: {transaction.TransactionId} {response?.Ver10?.Header?.GatewayRspCode}-{response?.Ver10?.Header?.GatewayRspMsg}";
                    logger.Error(finalStatus);
                }

                creditHandlerService.ReverseTransaction(finalStatus);
                creditHandlerService.SaveToDB(transaction);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Heartland an unhandled exception has occurred while trying submit a Credit Reversal on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Close the currently open batch
        /// </summary>
        public bool BatchClose()
        {
            // Closes the open batch and records the exchange as a new BatchClose TransactionData
            // row. Gateway code 0 is success, with batch id, sequence and total read from the
            // PosBatchCloseRspType item. Code 5, which the code logs as no open batches, also
            // counts as success. Any other code is FAILURE. Returns true only in those two cases;
            // an exception returns false and saves no row.
            bool success = false;

            try
            {
                HeartlandPortico.PosRequestVer10Transaction transaction = new HeartlandPortico.PosRequestVer10Transaction();

                transaction.ItemElementName = ItemChoiceType1.BatchClose;
                // ItemElementName names the element XmlSerializer writes for Item; the item here
                // is only the literal string "BatchClose".
                transaction.Item = "BatchClose";

                HeartlandPortico.PosResponse response = SendMessage(transaction);

                TransactionData transactionData = new TransactionData()
                {
                    TransactionRequest = transaction.ToXml(),
                    TransactionResult = response.ToXml(),
                    TransactionMethod = TransactionMethod.Software,
                    TransactionType = TransactionType.BatchClose
                };

                if (response.Ver10.Header.GatewayRspCode == 0)
                {
                    HeartlandPortico.PosBatchCloseRspType batchCloseResponse = (HeartlandPortico.PosBatchCloseRspType)response.Ver10.Transaction.Item;

                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transactionData.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();

                    logger.Info($"Heartland BatchClose: Success: GatewayTxnId: {response.Ver10.Header.GatewayTxnId} BatchId: {batchCloseResponse.BatchId} - {batchCloseResponse.BatchSeqNbr} TotalAmt: {batchCloseResponse.TotalAmt}");

                    success = true;
                }
                else if (response.Ver10.Header.GatewayRspCode == 5)
                {
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transactionData.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();

                    logger.Info($"Heartland BatchClose: No Open Batches to close: GatewayTxnId: {response.Ver10.Header.GatewayTxnId}");

                    success = true;
                }
                else
                {
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;

                    logger.Error($"Heartland BatchClose: Error: {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg} GatewayTxnId: {response.Ver10.Header.GatewayTxnId} BatchId: {response.Ver10.Header.BatchId}");
                }

                creditHandlerService.SaveToDB(transactionData);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Heartland an unhandled exception has occurred while trying to BatchClose");
            }

            return success;
        }

        /// <summary>
        /// Perform a credit sale on a card
        /// </summary>
        /// <param name="transaction"></param>
        public void CreditSale(TransactionData transaction)
        {
            // Charges GetGrandTotal to the first credit card swipe in one step. Unlike CreditAuth
            // and CreditAccountVerify, it does not call GetCardDataType, so swipes must already be
            // classified, as ProcessTransaction does first. Approval needs gateway code 0, a reply
            // item and RspCode "00". The row is saved in every outcome except an exception, which
            // is only logged.
            try
	        {
                logger.Info($"Credit Sale: Transaction: {transaction.TransactionId} Attempt: {transaction.NumberOfAttempts}");

                CardData cardData = transaction.CardSwipes.Where(x => x.CardType == Device.CardType.CreditCard).FirstOrDefault();
                
                if (cardData != null)
                {
                    PosRequestVer10Transaction portico = new PosRequestVer10Transaction();
                    portico.ItemElementName = ItemChoiceType1.CreditSale;

                    PosCreditSaleReqType message = new PosCreditSaleReqType();

                    message.Block1 = new CreditSaleReqBlock1Type();
                    message.Block1.CardData = new CardDataType();
                    message.Block1.CardData.EncryptionData = SetEncryptionData(cardData);

                    // EMV tags, when the reader supplied them, are sent as chip-sourced tag data
                    // alongside the track.
                    if(!String.IsNullOrEmpty(cardData.EmvTags))
                    {
	                    message.Block1.TagData = new TagDataType();
	                    message.Block1.TagData.TagValues = new TagDataTypeTagValues();
	                    message.Block1.TagData.TagValues.source = TagDataTypeTagValuesSource.chip;
	                    message.Block1.TagData.TagValues.Value = cardData.EmvTags;
                    }

                    // Any fallback marks the chip as failed. The condition defaults to
                    // failed-with-previous-success and switches to failed-with-previous-failure
                    // only for CurrentTransRevert. EMVChipConditionSpecified must be true for
                    // XmlSerializer to write the value.
                    if(cardData.Fallback != FallBackStatus.None)
                    {
                        message.Block1.EMVData = new EMVDataType();
                        message.Block1.EMVData.EMVChipCondition = emvChipConditionType.CHIP_FAILED_PREV_SUCCESS;

                        if(cardData.Fallback == FallBackStatus.CurrentTransRevert)
                        {
                            message.Block1.EMVData.EMVChipCondition = emvChipConditionType.CHIP_FAILED_PREV_FAILED;
                        }

                        message.Block1.EMVData.EMVChipConditionSpecified = true;
                    }

                    CardDataTypeTrackData track2 = new CardDataTypeTrackData();
                    track2.Value = cardData.Track2;
                    track2.method = cardData.Contactless ? CardDataTypeTrackDataMethod.proximity : CardDataTypeTrackDataMethod.swipe;
                    track2.methodSpecified = true;
                    message.Block1.CardData.Item = track2;

                    message.Block1.Amt = transaction.GetGrandTotal();

                    portico.Item = message;

                    transaction.TransactionRequest = portico.ToXml();
                    transaction.TransactionId2 = transaction.GenerateTimestamp().ToString();

                    PosResponse response = SendMessage(portico, Int64.Parse(transaction.TransactionId2));

                    transaction.TransactionResult += response.ToXml();
                    // The null-conditional chain leaves TransactionId null when there is no reply,
                    // instead of throwing.
                    transaction.TransactionId = response?.Ver10?.Header?.GatewayTxnId.ToString();

                    bool approved = false;

                    if (response != null)
                    {
                        if (response.Ver10?.Header?.GatewayRspCode == 0)
                        {
                            if (response.Ver10?.Transaction?.Item != null)
                            {
                                var rspItem = (HeartlandPortico.AuthRspStatusType)response.Ver10.Transaction.Item;
                                if (rspItem.RspCode == "00")
                                {
                                    approved = true;

                                    // isUSAT works once: an approved sale clears it and attaches a
                                    // new ReloadTransaction with Status SUCCESS. On that branch,
                                    // this transaction's own Status, AuthorizationCode and sale
                                    // record are left untouched.
                                    if (this.isUSAT)
                                    {
                                        this.isUSAT = false;
                                        transaction.ReloadTransaction = new TransactionData();
                                        transaction.ReloadTransaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                    }
                                    else
                                    {
                                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                        // The sale is recorded only when no reload amount is
                                        // attached to this transaction.
                                        if (transaction.ReloadAmount == 0)
                                        {
                                            creditHandlerService.SaveSalesToDB(transaction);
                                        }

                                        HeartlandPortico.AuthRspStatusType AuthRspElem = (HeartlandPortico.AuthRspStatusType)response.Ver10.Transaction.Item;
                                        // Stored as auth code plus card type. For example,
                                        // AuthCode "123456" with CardType "XY" gives "123456
                                        // (XY)".
                                        transaction.AuthorizationCode = AuthRspElem.AuthCode + " (" + AuthRspElem.CardType + ")";

                                        logger.Info($"Credit Sale: Transaction - Success: {transaction.TransactionId} Transaction Response: {AuthRspElem.RspText} {AuthRspElem.CardType} {AuthRspElem.AuthCode}");
                                    }
                                }
                            }
                        }
                    }

                    if (!approved)
                    {
	                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;

	                    logger.Info($"Credit Sale: Transaction - Error: {transaction.Id} {transaction.TransactionId} Gateway Response {response?.Ver10?.Header?.GatewayRspCode}-{response?.Ver10?.Header?.GatewayRspMsg}");
                    }

                    creditHandlerService.SaveToDB(transaction);
                }
	        }
	        catch(Exception ex)
	        {
                logger.Error(ex, "Heartland Error: an unhandled exception has occurred while attempting a CreditSale on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Sends a TestCredentials request, essentially a "Test my credentials" for Heartland
        /// </summary>
        public void TestCredentials()
        {
            // Sends a bare TestCredentials request and only logs the gateway code and message.
            // There is no try block, so a null reply or a transport error throws to the caller.
            PosRequestVer10Transaction portico = new PosRequestVer10Transaction();

            portico.Item = "TestCredentials";
            portico.ItemElementName = ItemChoiceType1.TestCredentials;

            PosResponse response = SendMessage(portico);

            logger.Info($"Heartland TestCredentials ResponseMessage: {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");
        }

        /// <summary>
        /// Sends a TestCredentials request, essentially a "Test my credentials" for Heartland
        /// </summary>
        public Dictionary<string, string> TestHeartlandCredentials()
        {
            // Returns a single entry: "Pass"/"Pass" for gateway code 0, otherwise "False" with
            // "code-message" text or with the exception message. A null reply lands in the False
            // branch as "-", because every step of the chain is null-conditional.
            Dictionary<string, string> message = new Dictionary<string, string>();
            try
            {
                PosRequestVer10Transaction portico = new PosRequestVer10Transaction();

                portico.Item = "TestCredentials";
                portico.ItemElementName = ItemChoiceType1.TestCredentials;

                PosResponse response = SendMessage(portico);

                if (response?.Ver10?.Header?.GatewayRspCode == 0)
                {
                    message.Add("Pass", "Pass");
                }
                else
                {
                    message.Add("False", $"{response?.Ver10?.Header?.GatewayRspCode}-{response?.Ver10?.Header?.GatewayRspMsg}");
                }
            }
            catch(Exception ex)
            {
                message.Add("False", ex.Message);
            }

            return message;
        }

        /// <summary>
        /// Determines if the scanned barcode is a stored value payment barcode
        /// </summary>
        /// <param name="barcode">The barcode that was scanned</param>
        /// <returns>returns a true if the barcode matches the cash card prefix or is of the correct length</returns>
        public bool IsBarcodePayment(string barcode)
        {
            bool isBarcode = false;
            // isVECard is reset on every call, so it reflects only the latest barcode and decides
            // which service GetClientRequest targets next.
            this.isVECard = false;

            // Get the cash card prefix from settings service
            string settingsBarcodePrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX);

            if (!string.IsNullOrEmpty(barcode))
            {
                // A prefix match wins and sets isVECard whatever the length. Otherwise only a
                // barcode of exactly 14 characters counts. Example: with prefix "99", "99123" is
                // an isVECard payment, "12345678901234" is a stored-value payment, and a
                // 13-character barcode is rejected with a warning. An empty prefix setting skips
                // the prefix test.
                if (!string.IsNullOrEmpty(settingsBarcodePrefix) && barcode.StartsWith(settingsBarcodePrefix))
                {
                    logger.Info($"IsBarcodePayment = True {barcode} is correct length for VECARD");
                    isBarcode = true;
                    this.isVECard = true;
                }
                else if (barcode.Length != 14)
                {
                    logger.Warn($"GetStoredValueCardNumber Barcode detected {barcode} is not the correct length {barcode.Length}");
                }
                else
                {
                    logger.Info($"IsBarcodePayment = True {barcode} is correct length for USConnect");
                    isBarcode = true;
                }
            }

            return isBarcode;
        }

        /// <summary>
        /// Heartland allows stored value barcodes to be scanned as payment
        /// </summary>
        /// <returns>True because barcodes are accepted as payment</returns>
        public bool HasBarcodePayment()
        {
            return true;
        }

        /// <summary>
        /// Determines if card number is a loyalty card or credit card from the track2
        /// </summary>
        /// <param name="cardData">The card data for the account</param>
        public void GetCardDataType(Device.CardData cardData)
        {
            // Sets CardType from the masked track. The first character is skipped and the next six
            // characters form the bin, which is compared by exact string equality with the list.
            // Example: a track starting ";627722" gives bin "627722" and a LoyaltyCard; any bin
            // not in the list gives a CreditCard. With no masked track, CardType is left as it was
            // and an error is logged.
            var forbiddenAccounts = new List<string>() { "627722", "627700", "6277**", QUADPREFIX };

            try
            {
                if (!string.IsNullOrEmpty(cardData.Track2Masked))
                {
                    var bin = new string(cardData.Track2Masked.Substring(1).Take(6).ToArray());
                    if (forbiddenAccounts.Contains(bin))
                    {
                        cardData.CardType = Device.CardType.LoyaltyCard;
                    }
                    else
                    {
                        cardData.CardType = Device.CardType.CreditCard;
                    }
                }
                else
                {
                    logger.Error("Heartland Attempt to get Card Type failed for Card Swipe - No valid payment information entered");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while deterimining Card Type");
            }
        }

        /// <summary>
        /// Routes the transaction to the matching handler for its transaction type
        /// </summary>
        /// <param name="transaction"></param>
        public void ProcessTransaction(TransactionData transaction)
        {
            // Records a new attempt, then routes by TransactionType. The card number and the
            // cash-card prefix are read once and reused by both prefix tests below. Purchases and
            // reversals classify swipes first, which CreditSale relies on.
            string number = transaction.GetStoredValueCardNumber();
            string settingsBarcodePrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX);
            creditHandlerService.NewAttempt(transaction);

            switch (transaction.TransactionType)
            {
                case TransactionType.StoredValuePurchase:
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                    if (transaction.IsStoredValue())
                    {
                        // A stored-value number with the cash-card prefix goes to the isVECard
                        // handler, which relies on isVECard already being true, as
                        // IsBarcodePayment sets it for such a barcode. Every other stored-value
                        // number clears the flag first, so GetClientRequest targets the other
                        // service.
                        if (!string.IsNullOrEmpty(settingsBarcodePrefix) && number.StartsWith(settingsBarcodePrefix))
                        {
                            StoredValueVECardPurchase(transaction);
                        }
                        else
                        {
                            isVECard = false;
                            StoredValuePurchase(transaction);
                        }
                    }
                    else if (transaction.GetGrandTotal() > 0)
                    {
                        CreditSale(transaction);
                    }
                    else
                    {
                        // A purchase that is not stored value and has nothing to charge succeeds
                        // without contacting the gateway. The current Unix time in seconds serves
                        // as TransactionId, and the sale is recorded unless a reload amount is
                        // attached.
                        transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        
                        if(transaction.ReloadAmount == 0)
                        {
                            creditHandlerService.SaveSalesToDB(transaction);
                        }

                        creditHandlerService.SaveToDB(transaction);
                    }
                    break;
                case TransactionType.StoredValueAccountDetails:
                    // Account lookups use the same prefix test as purchases to choose between the
                    // two services.
                    if (!string.IsNullOrEmpty(settingsBarcodePrefix) && number.StartsWith(settingsBarcodePrefix))
                    {
                        StoredValueVECardAccountDetails(transaction);
                    }
                    else
                    {
                        isVECard = false;
                        StoredValueAccountDetails(transaction);
                    }
                    break;
                case TransactionType.StoredValueLoad:
                    StoredValueLoad(transaction);
                    break;
                case TransactionType.StoredValueRedeemPromoCode:
                    StoredValueRedeemPromoCode(transaction);
                    break;
                case TransactionType.RegisterToken:
                    RegisterToken(transaction);
                    break;
                case TransactionType.UnregisterToken:
                    UnregisterToken(transaction);
                    break;
                case TransactionType.Reversal:
                    // Swipes are classified first, then stored-value cards go to
                    // StoredValueReversal and everything else to the gateway's CreditReversal.
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                    if (transaction.IsStoredValue())
                    {
                        StoredValueReversal(transaction);
                    }
                    else
                    {
                        CreditReversal(transaction);
                    }
                    break;
                default:
                    // Unrouted types are failed and saved without any remote call.
                    logger.Error("Heartland - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;
            }

            // A handler that reached no final decision, such as a card reload still waiting for
            // its credit sale, leaves the status PROCESSING. It is returned to SUBMITTED and
            // saved.
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Heartland does allow for QR code input for promotional codes
        /// </summary>
        /// <returns>True because Heartland allows manual input of QR codes for redeeming promotion codes</returns>
        public bool HasPromotionCodes()
        {
            return true;
        }

        /// <summary>
        /// Fixed capability answers that do not read configuration. Offline card sales themselves
        /// are governed by offlineCC in StoredValueLoad.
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
        /// Heartland is not device driven, so the credit transaction is not forwarded to the kiosk
        /// </summary>
        /// <returns>False because Heartland doesn't support forwarding credit transactions to the device</returns>
        public bool DeviceDriven()
        {
            return false;
        }

        /// <summary>
        /// Account management is available except for VECard accounts.
        /// </summary>
        /// <returns>False for a VECard transaction, otherwise true</returns>
        public bool HasAccountManagement()
        {
            // Depends on isVECard, set by the latest IsBarcodePayment or cleared by
            // ProcessTransaction, so the answer follows the last barcode or transaction this
            // instance handled.
            if(isVECard)
            {
                return false;
            }

            return true;
        }
    }
}
