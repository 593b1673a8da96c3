/*
 * Routes each transaction by type and records the outcome through the credit handler service.
 * Sales with a positive total go to a physical terminal, and zero-total sales are recorded at
 * once. Stored-value inquiries and reloads go over HTTP. Every HTTP request built by
 * GetClientRequest first fetches a bearer token through GetToken. GetToken sends on the shared
 * HttpClient that GetClientRequest creates lazily, so GetClientRequest must run first. Purchase
 * subscribes to terminal events, starts a session and blocks on two AutoResetEvents that the
 * handlers signal, reading the outcome from flags the handlers write.
 */
using DataModel;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Service.CreditHandler
{
    public class Nayax : ICreditHandlerClient
    {
        #region Members

        private readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private INayaxTerminal nayaxTerminal;
        private ICreditHandlerService creditHandlerService;
        private IConfigurationService configurationService;
        /// <summary>
        /// Bearer token from the last successful GetToken; a failed refresh leaves the previous
        /// value (initially null) in place.
        /// </summary>
        private string token;
        /// <summary>
        /// Written only by GetToken: the parsed expiry converted to UTC, or DateTime.MinValue when
        /// parsing fails.
        /// </summary>
        private DateTime tokenExpiration;
        /// <summary>
        /// Signaled by the SaleTransactionCompleted handler; Purchase waits on it only after a
        /// session has begun.
        /// </summary>
        private AutoResetEvent terminal;
        /// <summary>
        /// Signaled by the SessionBegin handler; Purchase waits on it first.
        /// </summary>
        private AutoResetEvent session;
        /// <summary>
        /// Outcome reported by the terminal's completion event; Purchase clears it to false before
        /// each sale.
        /// </summary>
        private bool transactionResult;
        /// <summary>
        /// Purchase sets this true before each sale, and only the completion handler clears it, so
        /// it stays true when no completion arrives.
        /// </summary>
        private bool timedOut;
        /// <summary>
        /// Purchase sets this true before each sale, and only the SessionBegin handler clears it;
        /// while true, Purchase skips the terminal wait.
        /// </summary>
        private bool sessionTimedOut;

        public string StoredValueName { get; private set; }

        /// <summary>
        /// Created on the first GetClientRequest call and reused for every later request, including
        /// the token request.
        /// </summary>
        private HttpClient client;

        public Nayax(INayaxTerminal nayaxTerminal, ICreditHandlerService creditHandlerService, IConfigurationService configuration)
        {
            this.nayaxTerminal = nayaxTerminal;
            this.creditHandlerService = creditHandlerService;
            this.configurationService = configuration;

            StoredValueName = "Nayax";
            // Both events start unsignaled, so a wait blocks until a handler calls Set or the
            // timeout passes.
            terminal = new AutoResetEvent(false);
            session = new AutoResetEvent(false);
            tokenExpiration = DateTime.MinValue;
        }

        #endregion Methods

        #region Nayax Lynx

        /// <summary>
        /// Configures HttpRequestMessage
        /// </summary>
        /// <param name="method">HttpMethod</param>
        /// <param name="action">API Action</param>
        /// <param name="query">Query Collection</param>
        /// <returns></returns>
        public HttpRequestMessage GetClientRequest(HttpMethod method, string action, Dictionary<string, string> query = null)
        {
            // Stays null when anything in the try block throws, so callers receive null rather
            // than an exception.
            HttpRequestMessage clientRequest = null;
            var baseUri = configurationService.GetValue(SettingNames.CREDITHANDLER_NAYAXLYNX_URL);

            try
            {
                // Create HttpClient
                if (client == null)
                {
                    // These ServicePointManager settings are process-wide, not limited to this
                    // client.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds; //Default to 2 Minutes

                    // Gzip and deflate response bodies are decompressed by the handler before the
                    // content is read.
                    client = new HttpClient(new HttpClientHandler()
                    {
                        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                    });
                }

                // Format URL
                if (!baseUri.EndsWith("/"))
                    baseUri += "/";

                // Empty when no query is given, so the URL is just base plus action.
                string requestQueryParameters = string.Empty;

                // Build Query Parameters
                if (query != null && query.Count > 0)
                {
                    // FormUrlEncodedContent is used only to URL-encode the pairs, e.g.
                    // CardCredit=5.00 and CreditChangeRemarks=X-cashReload become
                    // "CardCredit=5.00&CreditChangeRemarks=X-cashReload".
                    using (var content = new FormUrlEncodedContent(query))
                    {
                        // Result blocks until the encoded string is available; the content is
                        // disposed immediately after.
                        requestQueryParameters = "?" + content.ReadAsStringAsync().Result;
                    }
                }

                // Create Uri
                var url = new Uri(baseUri + action + requestQueryParameters);

                logger.Info($"Nayax Lynx GetClientRequest: " + baseUri + action + requestQueryParameters);

                // Setup Security
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                clientRequest = new HttpRequestMessage(method, url);

                // Add Authorization Token
                GetToken();
                // GetToken runs on every request, adding a token round trip each time; if it
                // fails, the header still goes out with the older token or an empty bearer value.
                clientRequest.Headers.Add("Authorization", $"Bearer {token}");

                // Add Content Type
                clientRequest.Headers.Add("Accept", "application/json");

                // A one-minute connection lease makes pooled connections to this host close and
                // reconnect, so the one-minute DNS refresh can take effect.
                ServicePointManager.FindServicePoint(url).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            }
            catch (Exception ex)
            {
                // The error is logged and null is returned; callers then fail when sending a null
                // request.
                this.logger.Error(ex, $"An unhandled exception occurred while creating a Nayax Lynx request for {baseUri} on action:{action}");
            }

            return clientRequest;
        }

        /// <summary>
        /// Generate Nayax Lynx Token
        /// </summary>
        /// <returns></returns>
        public bool GetToken()
        {
            // Becomes true only when the token endpoint answers with a success status.
            var result = false;
            var action = "token/auth";
            var baseUri = configurationService.GetValue(SettingNames.CREDITHANDLER_NAYAXLYNX_URL);

            try
            {
                // A trailing slash is added so a base of "api" yields "api/token/auth" rather than
                // "apitoken/auth".
                if (!baseUri.EndsWith("/"))
                    baseUri += "/";

                logger.Info($"Nayax Lynx GetToken: " + baseUri + action);
                var url = new Uri(baseUri + action);
                // No Authorization header here, because this call is what produces the token.
                var clientRequest = new HttpRequestMessage(HttpMethod.Post, url);
                ServicePointManager.FindServicePoint(url).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

                // Add Content Type
                clientRequest.Headers.Add("Accept", "application/json");

                // Create message body
                var tokenRequest = new TokenRequestDto()
                {
                    Usr = configurationService.GetValue(SettingNames.CREDITHANDLER_NAYAXLYNX_USERNAME),
                    Pwd = configurationService.GetValue(SettingNames.CREDITHANDLER_NAYAXLYNX_PASSWORD),
                    ExpirationUTC = DateTime.UtcNow.AddHours(12).ToString("u"),
                    TokenId = configurationService.GetValue(SettingNames.CREDITHANDLER_NAYAXLYNX_TOKENID)
                };

                // The JSON body carries the configured user, password and token id, and asks for
                // an expiry twelve hours ahead of the current UTC time in the "u" format
                // (yyyy-MM-dd HH:mm:ssZ).
                clientRequest.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(tokenRequest), Encoding.UTF8, "application/json");

                // Uses the client field created by GetClientRequest; if that has not run yet, this
                // throws and the catch returns false.
                var response = client.SendAsync(clientRequest);
                // Wait blocks the calling thread; transport failures surface as exceptions handled
                // by the catch below.
                response.Wait();

                var responseContent = response.Result.Content.ReadAsStringAsync();
                responseContent.Wait();

                // On a non-success status, result stays false and token is left unchanged.
                if (response.Result.IsSuccessStatusCode)
                {
                    var tokenResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<TokenResponseDto>(responseContent.Result);
                    token = tokenResponse.Token;
                    // A failed TryParse sets tokenExpiration to DateTime.MinValue through the out
                    // parameter, replacing any earlier value.
                    if (!DateTime.TryParse(tokenResponse.ExpirationUTC, out tokenExpiration))
                    {
                        logger.Error("Unable to parse tokenExpiration");
                    }
                    else
                    {
                        // A string ending in "Z" parses to local time, so converting back yields
                        // the UTC instant.
                        tokenExpiration = tokenExpiration.ToUniversalTime();
                    } 

                    result = true;
                } 
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception occurred while attempting to obtain a Nayax token @ {baseUri} on action:{action}");
            }

            return result;
        }

        /// <summary>
        /// Send Batched Transactions
        /// </summary>
        /// <param name="transactions">Transaction Batch</param>
        public void BatchTransactions(List<TransactionData> transactions)
        {
            // Not implemented with Nayax Lynx.  The terminal sends each transaction one at a time.
        }

        /// <summary>
        /// Validate barcode used for payment
        /// </summary>
        /// <param name="barcode">Barcode that was used for payment</param>
        /// <returns></returns>
        public bool IsBarcodePayment(string barcode)
        {
            // No barcode payment
            return false;
        }

        /// <summary>
        /// Identify if Credit Handler supports Barcode
        /// </summary>
        /// <returns>True if supported otherwise false</returns>
        public bool HasBarcodePayment()
        {
            return false;
        }

        /// <summary>
        /// Get Type of credit card from CardData from Device Driver
        /// </summary>
        /// <param name="cardData">Card Data from Device</param>
        public void GetCardDataType(CardData cardData)
        {
            // Every card gets the same fixed type; the card data itself is not inspected.
            cardData.CardType = CardType.HERTLANDRETAIL;
        }

        /// <summary>
        /// Process Transaction  
        /// </summary>
        /// <param name="transaction">Transaction data</param>
        public void ProcessTransaction(TransactionData transaction)
        {

            // The attempt is registered before any processing or status change.
            creditHandlerService.NewAttempt(transaction);
            // Set for every transaction type, including ones rejected by the default branch.
            transaction.Offline = true;

            switch (transaction.TransactionType)
            {
                case TransactionType.GET: // If Amount is 0, then don't process transaction.
                    // Only a positive total reaches the terminal; zero or negative totals take the
                    // immediate-success path.
                    if (transaction.GetGrandTotal() > 0M)
                    {
                        transaction.Sale.PaymentTypeId = PaymentTypes.CreditSale;
                        Purchase(transaction);
                    }
                    else
                    {
                        // Identifier is the current Unix time in whole seconds as a decimal
                        // string.
                        transaction.TransactionId = (new DateTimeOffset(DateTime.Now)).ToUnixTimeSeconds().ToString();
                        transaction.TransactionResult = $"SUCCESS - Zero amount transaction {transaction.TransactionId}";
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        // A sales record is written only when nothing is being reloaded; the
                        // transaction record is written in both cases.
                        if (transaction.ReloadAmount == 0M)
                        {
                            creditHandlerService.SaveSalesToDB(transaction);
                        }

                        creditHandlerService.SaveToDB(transaction);
                    }

                    break;

                case TransactionType.INQUIRY: // Stored value account inquiry
                    GetAccountInfo(transaction);
                    break;

                case TransactionType.CASHADD: // Reload Transaction
                    StoredValueLoad(transaction);
                    break;

                default:
                    // Unknown types are logged and stored as failures without contacting the
                    // terminal or the API.
                    logger.Error("Nayax - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;
            }

            // Handlers that set no status, such as StoredValueLoad with a reload amount of zero or
            // an exception caught before a status is assigned, leave the prior status; a
            // PROCESSING status is promoted to SUBMITTED and saved again.
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Retrieve backend stored value account information
        /// </summary>
        /// <param name="transaction">Credit Transaction Object</param>
        private void GetAccountInfo(TransactionData transaction)
        {
            try
            {
                var cardNumber = transaction.GetStoredValueCardNumber();

                // Setup Client for Get Stored Value Card
                var request = GetClientRequest(HttpMethod.Get, "cards/" + cardNumber + "/credit");

                // Get Stored Value Card Information
                var result = client.SendAsync(request);
                // If GetClientRequest returned null, sending throws here and the catch leaves the
                // status untouched.
                result.Wait();

                var content = result.Result.Content.ReadAsStringAsync();
                content.Wait();

                // Appends the status and body length, e.g. "(200 OK) Length:14".
                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)result.Result.StatusCode, result.Result.ReasonPhrase, content.Result.Length);

                if (result.Result.IsSuccessStatusCode)
                {
                    // The body must be a JSON object whose values are all decimals, e.g. {"value":
                    // 12.50}; anything else throws and ends in the catch.
                    var balanceResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, decimal>>(content.Result);
                    decimal balance = default(decimal);
                    // A missing "value" key leaves balance at 0 and the inquiry is still recorded
                    // as a success.
                    if(!balanceResult.TryGetValue("value", out balance))
                    {
                        logger.Error("Unable to parse balance");
                    }

                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = cardNumber,
                        Balance = balance,
                        Attributes = new Dictionary<string, string>(),
                    };
                    logger.Info("GetAccountInfo Success: AccountId: " + cardNumber + " Balance: " + balance.ToString("c"));

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    logger.Error($"GetAccountInfo Error: ({result.Result.StatusCode} {result.Result.ReasonPhrase})");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                // Nothing is saved here, so ProcessTransaction decides the final status from
                // whatever status remains.
                logger.Error(ex, "An unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Reload Stored Value Property
        /// </summary>
        /// <param name="transaction">Transaction Data</param>
        public void StoredValueLoad(TransactionData transaction)
        {
            try
            {
                // Reload Stored Value
                if (transaction.ReloadAmount > 0M)
                {
                    // A reload amount of zero or less skips everything, leaving the status for
                    // ProcessTransaction to handle.
                    var cardNumber = transaction.GetStoredValueCardNumber();
                    var name = configurationService.GetValue(SettingNames.NAME);

                    // Amount and remark go in the query string even though this is a POST;
                    // decimal.ToString uses the current culture, so 5.00M becomes "5.00" under an
                    // invariant-style culture.
                    var query = new Dictionary<string, string>
                    {
                        { "CardCredit", transaction.ReloadAmount.ToString() },
                        { "CreditChangeRemarks", name + "-cashReload" }
                    };

                    // Setup Client to Add Credit to Stored Value Card
                    var request = GetClientRequest(HttpMethod.Post, "cards/" + cardNumber + "/credit/add", query);

                    var result = client.SendAsync(request);
                    result.Wait();

                    var content = result.Result.Content.ReadAsStringAsync();
                    content.Wait();

                    // Log Response
                    transaction.TransactionResult += string.Format("({0} {1}) {2}", (int)result.Result.StatusCode, result.Result.ReasonPhrase, content.Result);

                    // The response status and full body were appended to TransactionResult just
                    // before this check.
                    if (result.Result.IsSuccessStatusCode)
                    {
                        // Same parsing as the inquiry: a missing "value" key leaves the reported
                        // new balance at 0.
                        var balanceResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, decimal>>(content.Result);
                        decimal balance = default(decimal);
                        if (!balanceResult.TryGetValue("value", out balance))
                        {
                            logger.Error("Unable to parse balance");
                        }

                        logger.Info("Reload Success: AccountId: " + cardNumber + " New Available Balance: " + balance.ToString("c"));
                        transaction.StoredValueInfo = new AccountInfo()
                        {
                            AccountId = cardNumber,
                            Balance = balance,
                            Attributes = new Dictionary<string, string>(),
                        };

                        // The transaction id is the current local time in the "u" format.
                        transaction.TransactionId = DateTime.Now.ToString("u");
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        // The reload record is saved before the transaction record.
                        creditHandlerService.SaveReloadToDB(transaction);
                        creditHandlerService.SaveToDB(transaction);
                    }
                    else
                    {
                        // A decline body is parsed from its first brace onward, skipping any
                        // leading text; a body with no brace yields a blank DeclinedResponseDto.
                        var declineResult = content.Result.Contains("{") ? Newtonsoft.Json.JsonConvert.DeserializeObject<DeclinedResponseDto>(content.Result.Substring(content.Result.IndexOf("{"))) : new DeclinedResponseDto();
                        logger.Error($"Heartland Reload Failure: ({(int)result.Result.StatusCode} {result.Result.ReasonPhrase})  {declineResult.code}: {declineResult.message}");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValueLoad Error - An unhandled exception has occurred while trying to reload a stored value card");
            }
        }

        #endregion

        #region Device Driver

        /// <summary>
        /// Process Purchase
        /// </summary>
        /// <param name="transaction">Transaction Data</param>
        private void Purchase(TransactionData transaction)
        {
            // All shared flags and events are reset before subscribing, so values left by an
            // earlier sale cannot satisfy this one.
            transactionResult = false;
            timedOut = true;
            sessionTimedOut = true;
            terminal.Reset();
            session.Reset();

            // Handlers are attached before SaleSession so an event raised during the call is not
            // missed.
            nayaxTerminal.SessionBegin += NayaxTerminal_SessionBegin;
            nayaxTerminal.SaleTransactionCompleted += NayaxTerminal_SaleTransactionCompleted;
            try
            {
                // A failure to start is only logged; the method still waits out the session
                // timeout and then records a timed-out failure.
                nayaxTerminal.SaleSession(transaction.GetGrandTotal());
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to start a Nayax sale session on Transaction: " + transaction.Id);
            }

            // Timeouts are in seconds, with a default and floor of 30 for the session and 15 for
            // the terminal; e.g. a configured 20 becomes 30, and 45 stays 45.
            var sessionTimeout = configurationService.GetValue(SettingNames.DEVICES_NAYAXTERMINALSESSIONTIMEOUT, 30);
            sessionTimeout = sessionTimeout > 30 ? sessionTimeout : 30;
            var terminalTimeout = configurationService.GetValue(SettingNames.DEVICES_NAYAXTERMINALTIMEOUT, 15);
            terminalTimeout = terminalTimeout > 15 ? terminalTimeout : 15;

            // WaitOne takes milliseconds, so 30 seconds becomes 30000; it returns early once
            // SessionBegin signals.
            session.WaitOne(sessionTimeout * 1000);
            // The completion wait runs only if a session began; otherwise transactionResult stays
            // false.
            if(!sessionTimedOut)
                terminal.WaitOne(terminalTimeout * 1000);

            // Handlers are detached every time; otherwise each sale would add another subscription
            // and later events would change this sale's flags.
            nayaxTerminal.SaleTransactionCompleted -= NayaxTerminal_SaleTransactionCompleted;
            nayaxTerminal.SessionBegin -= NayaxTerminal_SessionBegin;

            if (transactionResult)
            {
                // Only a terminal-reported success reaches this path and writes a sales record.
                transaction.TransactionId = transaction.GenerateTimestamp().ToString();
                transaction.TransactionResult = $"SUCCESS {transaction.GetGrandTotal().ToString("c")}";
                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                creditHandlerService.SaveSalesToDB(transaction);
            }
            else
            {
                // The session is cancelled on any failure, including a decline reported by the
                // terminal.
                nayaxTerminal.CancelSession();
                // Gives "FAILURE - TIMED OUT" when no completion event arrived, or plain "FAILURE"
                // when the terminal reported false.
                transaction.TransactionResult = "FAILURE" + (timedOut ? " - TIMED OUT" : "");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }

            // The transaction record is saved whether the sale succeeded or failed.
            creditHandlerService.SaveToDB(transaction);
        }

        /// <summary>
        /// Nayax Session Begin Event
        /// </summary>
        /// <param name="sender">Sender Object</param>
        /// <param name="e">Event Args</param>
        private void NayaxTerminal_SessionBegin(object sender, EventArgs e)
        {
            // Cleared before Set so Purchase sees the flag once its wait returns.
            sessionTimedOut = false;
            session.Set();
        }

        /// <summary>
        /// Nayax Transaction Completed Event 
        /// </summary>
        /// <param name="sender">Sender Object</param>
        /// <param name="transactionResult">Transaction Result</param>
        private void NayaxTerminal_SaleTransactionCompleted(object sender, bool transactionResult)
        {
            // The parameter shadows the field, hence the explicit this.
            this.transactionResult = transactionResult;
            timedOut = false;
            // Set comes last so Purchase reads both flags only after they are written.
            terminal.Set();
        }

        #endregion

        #region NOT USED

        /// <summary>
        /// No promotion codes
        /// </summary>
        /// <returns></returns>
        public bool HasPromotionCodes()
        {
            // Promotion codes are not supported.
            return false;
        }

        /// <summary>
        /// No Fingerprint
        /// </summary>
        /// <returns></returns>
        public bool HasFingerprint()
        {
            // Fingerprint capture is not supported.
            return false;
        }
        /// <summary>
        /// NFC is not supported.
        /// </summary>
        public bool HasNFC()
        {
            return false;
        }
        /// <summary>
        /// Offline credit processing is not supported.
        /// </summary>
        public bool HasOfflineCC()
        {
            return false;
        }

        /// <summary>
        /// Reports true, in line with Purchase driving sales through terminal events.
        /// </summary>
        public bool DeviceDriven()
        {
            return true;
        }

        /// <summary>
        /// Reports true, in line with the inquiry and reload paths in ProcessTransaction.
        /// </summary>
        public bool HasAccountManagement()
        {
            return true;
        }
        #endregion
    }
}
