/*
 * Runs a demo credit handler that sends each kiosk transaction either to an in-memory stored-value
 * ledger or to a remote VE cash-card HTTP API, and records the outcome through
 * ICreditHandlerService. ProcessTransaction classifies card swipes, takes the account number,
 * registers an attempt and dispatches by transaction type. Credit sales and non-VE stored-value
 * work are settled locally against the db dictionary. VE-prefixed accounts go through
 * GetClientRequest and a shared, lazily created HttpClient, with blocking waits. Instance fields
 * carry state between calls: IsBarcodePayment sets veCardPrefix, ProcessTransaction sets
 * accountName and account creation sets isEmail, so the 403/404 branches and the email-or-phone
 * search depend on those calls having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using DataModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;

namespace Service.CreditHandler
{
    /// <summary>
    /// Implements ICreditHandlerClient without any card processor: credit sales are approved
    /// locally and only VE cash-card operations leave the process. One instance holds mutable
    /// per-flow fields, so the result of one flow can affect how the next one is routed or
    /// reported.
    /// </summary>
    public class Demo : ICreditHandlerClient
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// True when the latest routing decision treated the account as a VE cash card.
        /// IsBarcodePayment and ProcessTransaction reset it to false, the VE account methods set
        /// it, and HasPromotionCodes reads it.
        /// </summary>
        private bool isVECard = false;
        private ICreditHandlerService creditHandlerService;
        private IConfigurationService configurationService;
        /// <summary>
        /// The constructor flags this shared object with isDemoClient = true; nothing else in this
        /// class touches it.
        /// </summary>
        private VeCashCard VeCashCard;
        /// <summary>
        /// Configured kiosk name, sent as equipmentId in the query string when a VE account holder
        /// is created.
        /// </summary>
        private string kioskName;

        /// <summary>
        /// In-memory stored-value ledger keyed by card number (barcode, cosignature track digits or
        /// token). It lives only as long as this instance. The local stored-value methods add any
        /// unknown card with a zero balance the first time they see it.
        /// </summary>
        private Dictionary<String, AccountInfo> db = new Dictionary<string, AccountInfo>();
        /// <summary>
        /// Base API address, re-read from configuration on every GetClientRequest call.
        /// </summary>
        private String uri;
        /// <summary>
        /// Bearer token attached to every VE request; the constructor loads it once from
        /// configuration.
        /// </summary>
        public string webToken;
        /// <summary>
        /// Account number taken by ProcessTransaction. The 403/404 branches of the VE account
        /// methods test it against veCardPrefix, so it reflects the last processed transaction, not
        /// necessarily the current one.
        /// </summary>
        private string accountName;
        /// <summary>
        /// When true, a VE card reload whose dependent credit sale is neither approved nor failed
        /// has that sale marked offline instead of being sent.
        /// </summary>
        private bool offlineCC;
        public string StoredValueName { get; private set; }
        /// <summary>
        /// Created on the first GetClientRequest call and reused afterwards. Every VE method must
        /// obtain its request from GetClientRequest before calling SendAsync, otherwise client is
        /// still null on the first call.
        /// </summary>
        private HttpClient client;
        /// <summary>
        /// Set by StoredValueVECardCreateAccount from a 403 detail message. When adding a card,
        /// StoredValueSearchAccount uses it to choose between email and phone as the search string.
        /// </summary>
        private bool isEmail = false;
        /// <summary>
        /// Callers set this before StoredValueSearchAccount to turn the search into an add-card
        /// flow. The search resets it to false after any HTTP response.
        /// </summary>
        public bool isAddingNewCard = false;
        /// <summary>
        /// Message from the last VE account call: the server's detail text on a 403 from create or
        /// add-card, or the numeric status code from a failed search. Methods that clear it first
        /// leave it empty on success.
        /// </summary>
        public string ResultMessage;
        /// <summary>
        /// Regex alternation built from the configured prefix list by IsBarcodePayment. It stays
        /// null until that method runs, which disables the prefix-gated 403/404 branches.
        /// </summary>
        private string veCardPrefix;

        /// <summary>
        /// Reads the kiosk name, the offline-credit-card flag and the web token once, so a change
        /// to those settings needs a new instance. The API URI and the prefix list are instead read
        /// on each call that needs them.
        /// </summary>
        public Demo(ICreditHandlerService creditHandlerService, IConfigurationService configurationService, VeCashCard veCashCard)
        {
			StoredValueName = "Demo Stored Value";

            kioskName = configurationService.GetValue(SettingNames.NAME);
			offlineCC = configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINECREDITCARDSALES, false);
			webToken = configurationService.GetValue(SettingNames.DEMO_STOREDVALUECARD_WEBTOKEN);
			this.creditHandlerService = creditHandlerService;
            this.configurationService = configurationService;
            this.VeCashCard = veCashCard;
            this.VeCashCard.isDemoClient = true;
        }

        /// <summary>
        /// Builds an authorized HttpRequestMessage for base URI + action + optional query string,
        /// creating the shared HttpClient on first use. If anything in the try block throws it
        /// returns null, and callers then fail with a NullReferenceException inside their own
        /// catch.
        /// </summary>
        public HttpRequestMessage GetClientRequest(HttpMethod method, string action, Dictionary<string, string> queryString = null)
        {
            HttpRequestMessage request = null;
            StringBuilder qsBuilder = new StringBuilder();
            uri = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_URI);

            // api-version is added to the URL only when queryString is supplied. Callers in this
            // class put their parameters in action and pass no dictionary, so their URLs carry no
            // api-version.
            Dictionary<string, string> dict = new Dictionary<string, string>
            {
                ["api-version"] = "3.1"
            };

            if (queryString != null)
            {
                // Caller pairs are merged after api-version. A caller key equal to "api-version"
                // makes ToDictionary throw ArgumentException; this happens outside the try, so the
                // exception leaves this method.
                dict = dict.Concat(queryString).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                bool first = true;
                foreach (var kvp in dict)
                {
                    // The first pair is preceded by '?' and the rest by '&', with keys and values
                    // escaped. Example: {"id":"a b"} yields "?api-version=3.1&id=a%20b".
                    if (first == false) { qsBuilder.Append("&"); } else { qsBuilder.Append("?"); }

                    qsBuilder.AppendFormat("{0}={1}"
                        , Uri.EscapeDataString(kvp.Key)
                        , Uri.EscapeDataString(kvp.Value)
                    );
                    first = false;
                }

                qsBuilder.ToString();
            }

            // Plain string concatenation: a base ending in "/api" and the action "/sales" give
            // ".../api/sales". A malformed result throws UriFormatException here, before the try
            // block.
            Uri reqUri = new Uri(uri + action + qsBuilder.ToString());

            try
            {
                configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTTOKEN);

                // The client, its handler and the process-wide settings below are set up once, on
                // the first request of this instance.
                if (client == null)
                {
                    // ServicePointManager settings are process-wide. They force TLS 1.2 and a
                    // one-minute DNS refresh for all HTTP traffic in the process, not just this
                    // client.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                    // The handler decompresses gzip and deflate responses, so callers read plain
                    // text from Content.
                    client = new System.Net.Http.HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });

                }

                if (!uri.EndsWith("/"))
                {
                    uri += "/";
                }

                request = new HttpRequestMessage(method, reqUri);
                request.Headers.Add("Authorization", "Bearer " + webToken);

                // Closes pooled connections to this host after one minute, so the one-minute DNS
                // refresh can take effect even though the client is long-lived.
                ServicePointManager.FindServicePoint(reqUri).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            }
            catch (Exception e)
            {
                // The error is logged and swallowed; the method then returns whatever request was
                // built, normally null.
                logger.Error(e, "An unhandled exception occurred while creating a request " + uri + action);
            }

            return request;
        }

        public void BatchTransactions(List<TransactionData> transactions)
        {
        }

        /// <summary>
        /// Decides whether a scanned barcode can pay. A VE card matches the configured prefixes at
        /// any length. Any other barcode must be exactly 14 characters and start with one of three
        /// fixed six-character prefixes. As side effects it refreshes veCardPrefix and isVECard.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            var lstPrefixes = new List<string>()
            {   
                "212000",
                "173805",
                "292303"
            };

            var isBarCodePayment = false;
            // Cleared on every call, so a non-VE barcode undoes an earlier VE result.
            isVECard = false;

            // Turns a comma-separated setting such as "111,222" into "111|222" for use as a regex
            // alternation against the barcode.
            veCardPrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX).Replace(',','|');

            if (!String.IsNullOrEmpty(barcode))
            {
                // The VE check runs first, so a VE match wins even when the barcode also fits the
                // 14-character rule. Example: with prefix "999", "9990001" is a VE payment despite
                // its length of 7.
                if (veCardPrefix != null && Regex.IsMatch(barcode, @"(^)" + veCardPrefix))
                {
                    logger.Info(string.Format("IsBarcodePayment = True {0} for VECashCard", barcode));

                    isBarCodePayment = true;
                    isVECard = true;
                }
                else if (barcode.Length != 14)
                {
                    logger.Warn(string.Format("GetStoredValueCardNumber Barcode detected {0} is not the correct length {1}", barcode, barcode.Length));
                }
                else if (!lstPrefixes.Contains(barcode.Substring(0, 6)))
                {
                    // Only reached for 14-character barcodes, so Substring(0, 6) cannot run past
                    // the end.
                    logger.Warn(string.Format("GetStoredValueCardNumber Barcode detected {0} is not a known prefix (ex. {1})", barcode.Substring(0, 6), String.Join(", ", lstPrefixes)));
                }
                else
                {
                    // Example: a 14-character barcode starting "173805" lands here and returns
                    // true without setting isVECard.
                    logger.Info(string.Format("IsBarcodePayment = True {0} is within known good prefixes for payment {1}",barcode, String.Join(",", lstPrefixes)));

                    isBarCodePayment = true;
                }

            }

            return isBarCodePayment;
        }

		public bool HasBarcodePayment()
		{
            return true;
		}

        /// <summary>
        /// Classifies one swipe in place. CardType becomes COSIGNATURE when the six characters
        /// after the first Track2Masked character are in the prefix list, otherwise CREDIT. A swipe
        /// with no masked track is logged and left unchanged. Any exception, such as a null
        /// cardData, is logged and swallowed.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            var prefixes = new List<string>()
            {
                "627722",
                "627700",
                "6277**",
                "639621",
                "639600",
                "6396**"
            };

            try
            {
                if (!string.IsNullOrEmpty(cardData.Track2Masked))
                {
                    // Substring(1) skips the first track character and Take(6) tolerates short
                    // data. Example: ";6277221234..." gives "627722" and so COSIGNATURE;
                    // ";5000001234..." gives "500000" and so CREDIT. A one-character track gives
                    // an empty string, which is CREDIT.
                    if (prefixes.Contains(new string(cardData.Track2Masked.Substring(1).Take(6).ToArray())))
                        cardData.CardType = CardType.COSIGNATURE;
                    else
                        cardData.CardType = CardType.CREDIT;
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
        /// Entry point for each transaction: takes the account number, registers an attempt with
        /// the service, then dispatches by TransactionType. Only the dispatched handlers catch
        /// exceptions, so anything the first lines throw leaves this method.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            // Kept in the accountName field. This dispatch and the later VE account methods match
            // it against the prefix regex.
            accountName = TransactionDataExtensions.GetStoredValueCardNumber(transaction);

            // Runs after the account number is known and before the switch, so every dispatched
            // case follows a registered attempt.
            creditHandlerService.NewAttempt(transaction);

            // Read per transaction and independent of veCardPrefix, so routing here does not need
            // IsBarcodePayment to have run.
            var prefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX).Replace(',', '|');

            // Cleared so that only a VE branch below marks this transaction as VE.
            isVECard = false;

            switch (transaction.TransactionType)
            {
                case TransactionType.CREDITSALE:
                    // Swipes must be classified before the CREDIT check. Any CREDIT swipe sends
                    // the whole sale to CreditSale, even if a barcode is also present.
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    if (transaction.CardSwipes.Where(x=>x.CardType == CardType.CREDIT).Any())
                    {
                        CreditSale(transaction);
                    }
                    else
                    {
                        // A VE purchase needs a non-empty prefix, a barcode and an account number
                        // matching the prefix. Every other case is charged against the local
                        // ledger.
                        if (!String.IsNullOrEmpty(prefix) && !String.IsNullOrEmpty(transaction.Barcode))
                        {
                            if (Regex.IsMatch(accountName, @"(^)" + prefix))
                            {
                                isVECard = true;
                                StoredValueVECardPurchase(transaction);
                            }
                            else
                            {
                                StoredValuePurchase(transaction);
                            }
                        }
                        else
                        {
                            StoredValuePurchase(transaction);
                        }
                    }
                    break;
                case TransactionType.STOREDVALUEACCOUNTDETAILS:
                    // Details and reload do not require a barcode, so a swiped or token account
                    // matching the prefix also goes to the VE API.
                    if ((prefix != null) && Regex.IsMatch(accountName, @"(^)" + prefix))
                    {
                        isVECard = true;
                        StoredValueVECardAccountDetails(transaction);
                    }
                    else
                    {
                        StoredValueAccountDetails(transaction);
                    }
                    break;
                case TransactionType.STOREDVALUERELOAD:
                    if ((prefix != null) && Regex.IsMatch(accountName, @"(^)" + prefix))
                    {
                        isVECard = true;
                        StoredValueVeCardReLoad(transaction);
                    }
                    else
                    {
                        StoredValueLoad(transaction);
                    }
                    break;
                case TransactionType.PROMOTIONCODE:
                    StoredValueRedeemPromoCode(transaction);
                    break;
                case TransactionType.REGISTERTOKEN:
                    RegisterToken(transaction);
                    break;
                // Token-reload registration is not supported here; it is saved as FAILURE without
                // any other processing.
                case TransactionType.REGISTERTOKENRELOAD:
                    logger.Error($"Demo - TransactionType: {transaction.TransactionType} is unsupported");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);

                    break;
                // Unknown types are saved as FAILURE rather than thrown.
                default:
                    logger.Error("Demo - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;
            }
        }

        /// <summary>
        /// Accepts only the code "VEKIOSK", compared case-insensitively through ToUpper, and
        /// credits 0.87 to the local account. The account is created at 0.00 first, even when the
        /// code is rejected, so an unknown card that redeems once ends at 0.87. A null PromoCode
        /// throws NullReferenceException, which this method does not catch.
        /// </summary>
        private void StoredValueRedeemPromoCode(TransactionData transaction)
        {
            var cardNumber = GetStoredValueCardNumber(transaction);

            if (!db.TryGetValue(cardNumber, out var info))
            {
                info = new AccountInfo
                {
                    Balance = 0.0M
                };

                db.Add(cardNumber, info);
            }

            if (transaction.PromoCode.ToUpper() == "VEKIOSK")
            {
                info.Balance += .87M;

                transaction.StoredValueInfo = info;

                // Attributes is replaced rather than appended, so only the latest redemption is
                // reported.
                info.Attributes = new Dictionary<string, string>();
                info.Attributes.Add("Redeemed_Credit", "0.87");

                // The transaction id is the current Unix time in whole seconds, as text.
                transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
            }
            else
            {
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }

            creditHandlerService.SaveToDB(transaction);
        }

        /// <summary>
        /// Charges the sale's grand total against the local ledger. Example: a balance of 10.00 and
        /// a total of 3.50 leave 6.50 and SUCCESS; a balance of 2.00 fails with InsufficientFunds
        /// and an explanatory TransactionResult. An unknown card is added at 0.00 and declined.
        /// SaveSalesToDB runs only on success, while SaveToDB runs in every case.
        /// </summary>
        private void StoredValuePurchase(TransactionData transaction)
        {
            var cardNumber = GetStoredValueCardNumber(transaction);

            AccountInfo info;

            var grandTotal = transaction.GetGrandTotal();

            if (db.TryGetValue(cardNumber, out info))
            {
                // An equal balance and total is allowed and leaves exactly zero.
                if (info.Balance >= transaction.GetGrandTotal())
                {
                    info.Balance = info.Balance - grandTotal;

                    transaction.StoredValueInfo = info;
                    transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveSalesToDB(transaction);
                }
                else
                {
                    // Both amounts use the current culture's currency format.
                    transaction.TransactionResult = "Purchase Amount: " + grandTotal.ToString("c")
                        + " exceeds Current Balance: " + info.Balance.ToString("c") + " - Transaction Declined, Insufficient Funds";
                    transaction.InsufficientFunds = true;
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                }
            }
            else
            {
                // The card is created even though the purchase is declined, so a later details or
                // reload call finds it at 0.00.
                db.Add(cardNumber, new AccountInfo() { Balance = 0.0M });

                transaction.TransactionResult = "Purchase Amount: " + grandTotal.ToString("c")
                        + " exceeds Current Balance: " + 0.ToString("c") + " - Transaction Declined, Insufficient Funds";
                transaction.InsufficientFunds = true;
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }

            creditHandlerService.SaveToDB(transaction);
        }

		/// <summary>
		/// Posts a SALE for the grand total, the account token and the kiosk name to the VE /sales
		/// endpoint. On success it copies the returned balance and holder contact details into
		/// StoredValueInfo. A non-success response sets FAILURE and flags insufficient funds or an
		/// unregistered account by searching the accumulated TransactionResult text. Exceptions,
		/// including a null request from GetClientRequest, are logged and saved as FAILURE.
		/// </summary>
		public void StoredValueVECardPurchase(TransactionData transaction)
		{
            try
            {
                var request = GetClientRequest(HttpMethod.Post, "/sales");

                transaction.Sale.SaleItems.Select(x => new ItemDto()
                {
                    barcode = x.ScannedBarcode,
                    price = x.Price - x.Discount + x.Fee,
                    deposit = x.Deposit,
                    description = x.ProductName,
                    tax = (x.TaxRate1 + x.TaxRate2 + x.TaxRate3 + x.TaxRate4) > 0 ? Math.Round(((x.Price - x.Discount + x.Fee) * x.TaxRate1) + ((x.Price - x.Discount + x.Fee) * x.TaxRate2) + ((x.Price - x.Discount + x.Fee) * x.TaxRate3) + ((x.Price - x.Discount + x.Fee) * x.TaxRate4), 2, MidpointRounding.AwayFromZero) : 0,
                    quantity = x.Quantity
                }).ToArray();

                if (string.IsNullOrEmpty(transaction.TransactionId2))
                {
                    transaction.TransactionId2 = Guid.NewGuid().ToString();
                }

                // A new Guid is generated as the sale id on every call.
                var purchaseCashCardDto = new PurchaseVECashDto()
                {
                    id = Guid.NewGuid(),
                    accountToken = transaction.GetStoredValueCardNumber(),
                    equipmentId = configurationService.GetValue(SettingNames.NAME),
                    saleType = "SALE",
                    totalAmount = transaction.Sale.GrandTotal,
                    transactionDate = transaction.TransactionDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                };

                request.Content = new StringContent(JsonConvert.SerializeObject(purchaseCashCardDto), Encoding.UTF8, "application/json");

                // The same JSON that is sent is kept on the transaction as its request record.
                transaction.TransactionRequest =  JsonConvert.SerializeObject(purchaseCashCardDto);

                var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);

                // Blocks on the send and on the body read. A network failure surfaces as
                // AggregateException and lands in the catch below.
                task.Wait();

                var read = task.Result.Content.ReadAsStringAsync();
                read.Wait();

                // Appends rather than replaces, so any earlier text stays in front. The failure
                // checks below therefore see both the status line and the full response body.
                transaction.TransactionResult += String.Format("({0} {1}) {2}", (int)task.Result.StatusCode, task.Result.ReasonPhrase, read.Result);

                if (task.Result.IsSuccessStatusCode)
                {
                    // A body that does not deserialize, or that has no accountHolder, throws into
                    // the catch and is saved as FAILURE.
                    var resultCashCard = JsonConvert.DeserializeObject<PurchaseResponseVECASHDto>(read.Result);
                    transaction.TransactionId = resultCashCard.id.ToString();
                    transaction.BadgeNum = resultCashCard.accountToken;
                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        Balance = Convert.ToDecimal(resultCashCard.currentBalance),
                        Email = resultCashCard.accountHolder.Email,
                        PhoneNumber = resultCashCard.accountHolder.PhoneNumber,
                        isEmailChecked = resultCashCard.accountHolder.UseEmail,
                        isSMSChecked = resultCashCard.accountHolder.UsePhone
                    };

                    logger.Info(String.Format("StoredValuePurchase Success: New Available Balance: {0}", resultCashCard.totalAmount));
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    // Success writes both the sales record and the transaction record.
                    creditHandlerService.SaveSalesToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    logger.Error("StoredVECASHCardPurchase Error: " + read.Result.ToString());

                    // Matching is case-sensitive on these exact phrases; any other failure only
                    // sets FAILURE.
                    if (transaction.TransactionResult.Contains("Insufficient funds"))
                    {
                        transaction.InsufficientFunds = true;
                    }
                    else if (transaction.TransactionResult.Contains("Invalid account token"))
                    {
                        transaction.IsNotRegistered = true;
                    }

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Approves credit swipes locally with no processor call. It sets SUCCESS and a
        /// Unix-seconds transaction id, and saves both the sales record and the transaction record.
        /// </summary>
        private void CreditSale(TransactionData transaction)
        {
            transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
            creditHandlerService.SaveSalesToDB(transaction);
            creditHandlerService.SaveToDB(transaction);

        }

        /// <summary>
        /// Returns the local ledger entry for the card and reports SUCCESS, first creating the
        /// entry at 0.00 for an unseen card. GetStoredValueCardNumber throws when no account number
        /// can be found, and this method does not catch it.
        /// </summary>
        public void StoredValueAccountDetails(TransactionData transaction)
        {
            AccountInfo info;

            var account = GetStoredValueCardNumber(transaction);

            if (!db.TryGetValue(account, out info))
            {
                info = new AccountInfo
                {
                    Balance = 0.0M
                };

                db.Add(account, info);
            }

            transaction.StoredValueInfo = info;

            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

            creditHandlerService.SaveToDB(transaction);
        }

        /// <summary>
        /// GETs /Accounts/{number}/AccountHolder and maps the holder's profile, balance and
        /// matching account id into StoredValueInfo. On a 404 for an accountName that matches
        /// veCardPrefix, it instead marks the result REGISTER with the barcode as AccountId and
        /// saves FAILURE. Its catch only logs; it neither sets a status nor saves.
        /// </summary>
        public void StoredValueVECardAccountDetails(TransactionData transaction)
        {
            try
            {
                var request = GetClientRequest(HttpMethod.Get, "/Accounts/" + EscapeUriValue(transaction.GetStoredValueCardNumber()) + "/AccountHolder");
                var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);

                task.Wait();
                var read = task.Result.Content.ReadAsStringAsync();
                read.Wait();

                // Only the body length is appended here, unlike purchase and reload, which append
                // the whole body.
                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)task.Result.StatusCode, task.Result.ReasonPhrase, read.Result.Length);

                if (task.Result.IsSuccessStatusCode)
                {

                    var cashCardAccount = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(read.Result);

                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountHolderId = cashCardAccount.Id.ToString(),
                        Barcode = transaction.Barcode,
                        Balance = (decimal)cashCardAccount.CurrentBalance,
                        FirstName = cashCardAccount.FirstName,
                        LastName = cashCardAccount.LastName,
                        Email = cashCardAccount.Email,
                        PhoneNumber = cashCardAccount.PhoneNumber,
                        isSMSChecked = cashCardAccount.UsePhone,
                        isEmailChecked = cashCardAccount.UseEmail
                    };

                    // With several accounts, the one whose Token equals the scanned barcode is
                    // chosen. First throws if none matches, and an empty Accounts array throws at
                    // index 0; both are caught without saving.
                    if (cashCardAccount.Accounts.Length > 1)
                    {
                        transaction.StoredValueInfo.AccountId = cashCardAccount.Accounts.Where(x => x.Token == transaction.Barcode).First().Id;
                    }
                    else
                    {
                        transaction.StoredValueInfo.AccountId = cashCardAccount.Accounts[0].Id.ToString();
                    }

                    logger.Info(string.Format("UsConnect GetAccountInfo Success: AccountId: {0} Balance: {1}", transaction.GetStoredValueCardNumber(), cashCardAccount.CurrentBalance));
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                }
                else if (task.Result.StatusCode == HttpStatusCode.NotFound && veCardPrefix != null && Regex.IsMatch(accountName, @"(^)" + veCardPrefix))
                {
                    // This branch needs veCardPrefix, which only IsBarcodePayment sets. If that
                    // has not run, a 404 falls through to the generic failure branch.
                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = transaction.Barcode,
                        StoredValueTransactionType = StoredValueTransactionType.REGISTER
                    };

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    logger.Error(string.Format("UsConnect GetAccountInfo Error: ({0} {1})", read.Result, (int)task.Result.StatusCode));

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "UsConnect an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Checks a holder id and PIN with a GET to /AccountHolders/{id}?PIN=.... Success only sets
        /// SUCCESS and MANUALENTRY; the response body is not parsed. Both values are escaped, and a
        /// null id or PIN becomes an empty value in the URL.
        /// </summary>
        public void StoredValueVECardAccountInfoDetails(TransactionData transaction)
        {
            try
            {
                var request = GetClientRequest(HttpMethod.Get, "/AccountHolders/" + EscapeUriValue(transaction.StoredValueInfo.AccountHolderId) + "?PIN=" + EscapeUriValue(transaction.StoredValueInfo.PinNumber)) ;

                var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);

                task.Wait();
                var read = task.Result.Content.ReadAsStringAsync();
                read.Wait();

                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)task.Result.StatusCode, task.Result.ReasonPhrase, read.Result.Length);

                if (task.Result.IsSuccessStatusCode)
                {
                    logger.Info("UsConnect GetAccountInfo Success: AccountId: " + transaction.GetStoredValueCardNumber());
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.TransactionMethod = TransactionMethod.MANUALENTRY;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    logger.Error(string.Format("UsConnect GetAccountInfo Error: ({0} {1})", read.Result, (int)task.Result.StatusCode));

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "UsConnect an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Reloads a card in the local ledger. The balance grows by ReloadAmount only when the
        /// method is not MERCHCASH and a swipe is CREDIT. A dependent credit-sale record is built
        /// only when ReloadAmount &gt; 0, no ReloadTransaction exists and a CREDIT swipe is
        /// present. Example: ReloadAmount 20 with a credit swipe adds 20.00 and saves reload and
        /// transaction as SUCCESS. Without a credit swipe it saves FAILURE and leaves the balance
        /// unchanged.
        /// </summary>
        private void StoredValueLoad(TransactionData transaction)
        {
            var cardNumber = GetStoredValueCardNumber(transaction);

            AccountInfo info;

            // GetStoredValueCardNumber above has already classified every swipe, so the CREDIT
            // checks below see current card types.
            if (!db.TryGetValue(cardNumber, out info))
            {
                info = new AccountInfo
                {
                    Balance = 0.0M
                };

                db.Add(cardNumber, info);
            }

            // A MERCHCASH reload that passes the checks below still gets a SUCCESS record, but
            // this line leaves its balance unchanged.
            if (transaction.TransactionMethod != TransactionMethod.MERCHCASH && transaction.CardSwipes.Where(x => x.CardType == CardType.CREDIT).Any())
            {
                info.Balance += transaction.ReloadAmount;
            }

            // When ReloadAmount is zero or negative, or a ReloadTransaction already exists, the
            // method ends without setting a status or saving anything.
            if (transaction.ReloadAmount > 0 && transaction.ReloadTransaction == null)
            {
                if (transaction.CardSwipes.Where(x => x.CardType == CardType.CREDIT).Any())
                {
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                    transaction.ReloadTransaction = new TransactionData()
                    {
                        CardSwipes = transaction.CardSwipes.Where(x => x.CardType == CardType.CREDIT).ToList(),
                        Status = CreditHandlerTransactionStatus.SUBMITTED,
                        TransactionMethod = TransactionMethod.SWIPE,
                        Sale = new Sale
                        {
                            TransactionDate = DateTime.Now,
                            SaleItems = new List<SaleItem>()
                            {
                                new SaleItem()
                                {
                                    Price = transaction.ReloadAmount,
                                    Quantity = 1,
                                    ProductName = "Demo - Stored Value Reload",
                                    ProductCode = "StoredValueReload"
                                }
                            },
                            PaymentTypeId = transaction.TransactionMethod == TransactionMethod.MERCHCASH ? PaymentTypes.MerchCash : PaymentTypes.CheckCardComboPaymentDevice,
                            GrandTotal = transaction.ReloadAmount
                        }
                    };

                    transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.ReloadTransactionId = transaction.ReloadTransaction.Id;
                    // The reload record is saved first, then the transaction record.
                    creditHandlerService.SaveReloadToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
        }

        /// <summary>
        /// Reloads a VE card through the API. When no ReloadTransaction exists and a CREDIT swipe
        /// is present, it first records a locally approved dependent credit sale for the reload
        /// amount; an existing ReloadTransaction is reused as is. It then calls SendReload when the
        /// payment is cash or the dependent sale succeeded. Unexpected exceptions are logged and
        /// saved as FAILURE.
        /// </summary>
        public void StoredValueVeCardReLoad(TransactionData transaction)
        {
            try
            {
                if (transaction.ReloadAmount > 0)
                {
                    if (transaction.ReloadTransaction == null)
                    {
                        // Without a CREDIT swipe no dependent sale is created, which sends a
                        // non-cash reload to the failure branch below.
                        if (transaction.CardSwipes.Where(x => x.CardType == CardType.CREDIT).Any())
                        {
                            transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                            transaction.ReloadTransaction = new TransactionData()
                            {
                                CardSwipes = transaction.CardSwipes.Where(x => x.CardType == CardType.CREDIT).ToList(),
                                Status = CreditHandlerTransactionStatus.SUBMITTED,
                                TransactionMethod = TransactionMethod.SWIPE,
                                Sale = new Sale
                                {
                                    TransactionDate = DateTime.Now,
                                    PaymentTypeId = PaymentTypes.CheckCardComboPaymentDevice,
                                    GrandTotal = transaction.ReloadAmount,
                                    SaleItems = new List<SaleItem>
                                    {
                                        new SaleItem() { Price = transaction.ReloadAmount, Quantity = 1, ProductName = "Heartland - Stored Value Reload", ProductCode = "StoredValueReload" }
                                    }
                                },
                                TransactionType = TransactionType.CREDITSALE,
                                ReloadAmount = transaction.ReloadAmount,
                                Offline = transaction.Offline
                            };

                            // The dependent sale is approved locally and saved first. SaveToDB's
                            // return value becomes its Id and the parent's ReloadTransactionId.
                            transaction.ReloadTransaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                            transaction.ReloadTransaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                            transaction.ReloadTransaction.Id = creditHandlerService.SaveToDB(transaction.ReloadTransaction);
                            transaction.ReloadTransactionId = transaction.ReloadTransaction.Id;
                            // The parent's Sale is replaced by the one-line reload sale, so later
                            // records show the reload item instead of the original sale.
                            transaction.Sale = transaction.ReloadTransaction.Sale;
                        }
                    }

                    var doReload = false;
                    if (String.IsNullOrEmpty(transaction.TransactionId2))
                    {
                        transaction.TransactionId2 = Guid.NewGuid().ToString();
                    }

                    // accountToken comes from StoredValueInfo.Barcode, so StoredValueInfo must
                    // already be set. A null one throws into the catch and is saved as FAILURE.
                    var reloadCashCardDto = new ReloadCashCardDto()
                    {
                        id = Guid.NewGuid(),
                        accountToken = transaction.StoredValueInfo.Barcode,
                        equipmentId = configurationService.GetValue(SettingNames.NAME),
                        saleType = "LOAD",
                        fundingUnit = "usd",
                        totalAmount = (double) transaction.ReloadAmount,
                        transactionDate = transaction.TransactionDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    };  

                    // Cash reloads skip the card checks entirely. Example: MERCHCASH with
                    // ReloadAmount 20 sends load_type "cash" and a total of 20 straight to
                    // SendReload.
                    if (transaction.TransactionMethod == TransactionMethod.MERCHCASH)
                    {
                        reloadCashCardDto.load_type = "cash";

                        doReload = true;
                    }
                    else if (transaction.ReloadTransaction != null && transaction.ReloadTransaction.Status != CreditHandlerTransactionStatus.FAILURE)
                    {
                        // A dependent sale that exists and has not failed counts as a card load,
                        // and it is sent only once it is SUCCESS. Otherwise, with offlineCC on,
                        // the dependent sale is flagged Offline, and the parent keeps its status
                        // and is not saved.
                        reloadCashCardDto.load_type = "card";

                        if (transaction.ReloadTransaction.Status == CreditHandlerTransactionStatus.SUCCESS)
                        {
                            doReload = true;
                            logger.Info($"Heartland Reload: ID:{transaction.Id} Dependent Credit Card Transaction has been approved ID:{transaction.ReloadTransactionId} Amount:{transaction.ReloadTransaction.ReloadAmount:c}");
                        }
                        else if (offlineCC)
                        {
                            transaction.ReloadTransaction.Offline = true;
                        }
                    }
                    else
                    {
                        // Reached when no dependent sale exists or it failed. The ?. prints an
                        // empty id when ReloadTransaction is null.
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.TransactionResult += $"Heartland Reload Failure: Dependent CreditSale transaction ID:({transaction.ReloadTransaction?.Id}) failure";
                        creditHandlerService.SaveToDB(transaction);
                    }

                    if (doReload == true)
                    {
                        SendReload(transaction, reloadCashCardDto);
                    }
                }
                else
                {
                    // A zero or negative ReloadAmount is rejected before any record or request is
                    // made.
                    logger.Error("StoredValueLoad Error - No Reload Amount specified");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "StoredValueLoad Error - An unhandled exception has occurred while trying to reload a stored value card");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Posts the prepared reload DTO to /sales. On success it copies the returned id, balance
        /// and token into StoredValueInfo and saves the reload and transaction records. A decline
        /// is logged with the server's code and message and saved as FAILURE, and so is any
        /// exception.
        /// </summary>
        public void SendReload(TransactionData transaction, ReloadCashCardDto reloadCashCardDto)
        {
            try
            {
                var request = GetClientRequest(HttpMethod.Post, "/sales");

                request.Content = new StringContent(JsonConvert.SerializeObject(reloadCashCardDto), Encoding.UTF8, "application/json");

                // card_number is set only after the request body was serialized, so the
                // placeholder appears in the stored TransactionRequest copy and not in what is
                // sent.
                reloadCashCardDto.card_number = transaction.Barcode?.Length > 0 ? "**** BARCODE ****" : "**** CARD_SWIPE ****";
                transaction.TransactionRequest = JsonConvert.SerializeObject(reloadCashCardDto);

                var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);

                task.Wait();
                var read = task.Result.Content.ReadAsStringAsync();
                read.Wait();

                transaction.TransactionResult += String.Format("({0} {1}) {2}", (int)task.Result.StatusCode, task.Result.ReasonPhrase, read.Result);
               

                if (task.Result.IsSuccessStatusCode)
                {
                    // The JSON is read from the first '{' onward, so any text before it is
                    // ignored. A body without '{' makes Substring(-1) throw into the catch, which
                    // saves FAILURE.
                    var resultCashCard = JsonConvert.DeserializeObject<PurchaseResponseVECASHDto>(read.Result.Substring(read.Result.IndexOf("{")));

                    logger.Info(String.Format("Heartland Reload Success: AccountId: {0} New Available Balance: {1} ", resultCashCard.id, resultCashCard.currentBalance));

                    // StoredValueInfo must already exist; these lines update it field by field
                    // rather than replacing it.
                    transaction.StoredValueInfo.AccountId = resultCashCard.id.ToString();
                    transaction.StoredValueInfo.Balance = (decimal)resultCashCard.currentBalance;
                    transaction.StoredValueInfo.Barcode = resultCashCard.accountToken;
                    transaction.TransactionId = resultCashCard.id.ToString();
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveReloadToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    // The decline body is parsed only to log its code and message; the transaction
                    // itself just records FAILURE.
                    var declinedResponse = JsonConvert.DeserializeObject<DeclinedResponseDto>(read.Result.Substring(read.Result.IndexOf("{")));
                    
                    logger.Error($"Heartland Reload Failure: ({(int)task.Result.StatusCode} {task.Result.ReasonPhrase})  {declinedResponse.code}: {declinedResponse.message}");

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transaction);  
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// POSTs a new account holder for the scanned barcode, with the entered profile and PIN,
        /// tagged with the kiosk name. Success rebuilds StoredValueInfo from the response and marks
        /// it REGISTER. A 403 for an accountName matching the prefix stores the server's detail
        /// text in ResultMessage, marks EXISTINGACCOUNT and sets isEmail for the follow-up search.
        /// </summary>
        public void StoredValueVECardCreateAccount(TransactionData transactionData) 
        {
            try
            {
                var request = GetClientRequest(HttpMethod.Post, "/AccountHolders?equipmentId=" + kioskName);

                var bodyInfo = new VECashAccountDetailsDto()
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

                request.Content = new StringContent(JsonConvert.SerializeObject(bodyInfo), Encoding.UTF8, "application/json");
                // The PIN is masked after serialization: the request carries the real PIN, while
                // the stored TransactionRequest shows "****".
                bodyInfo.Password = "****";

                transactionData.TransactionRequest = JsonConvert.SerializeObject(bodyInfo);

                var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);

                task.Wait();
                var read = task.Result.Content.ReadAsStringAsync();
                read.Wait();

                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)task.Result.StatusCode, task.Result.ReasonPhrase, read.Result.Length);
                // Cleared before the status is inspected, so success and generic failure leave
                // ResultMessage empty.
                ResultMessage = string.Empty;
                if (task.Result.IsSuccessStatusCode)
                {
                    var cashCardAccount = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(read.Result);

                    transactionData.StoredValueInfo = new AccountInfo()
                    {
                        AccountHolderId = cashCardAccount.Id.ToString(),
                        Barcode = cashCardAccount.Accounts[0].Token,
                        Balance = (decimal)cashCardAccount.CurrentBalance,
                        FirstName = cashCardAccount.FirstName,
                        LastName = cashCardAccount.LastName,
                        Email = cashCardAccount.Email,
                        PhoneNumber = cashCardAccount.PhoneNumber,
                        isSMSChecked = cashCardAccount.UsePhone,
                        isEmailChecked = cashCardAccount.UseEmail,
                    };

                    if (cashCardAccount.Accounts.Length > 1)
                    {
                        // Same account choice as in StoredValueVECardAccountDetails. Barcode and
                        // Token still come from Accounts[0] whichever account is chosen.
                        transactionData.StoredValueInfo.AccountId = cashCardAccount.Accounts.Where(x => x.Token == transactionData.Barcode).First().Id;
                    }
                    else
                    {
                        transactionData.StoredValueInfo.AccountId = cashCardAccount.Accounts[0].Id.ToString();
                    }

                    transactionData.Token = cashCardAccount.Accounts[0].Token;

                    transactionData.TransactionMethod = TransactionMethod.MANUALENTRY;
                    transactionData.StoredValueInfo.StoredValueTransactionType = StoredValueTransactionType.REGISTER;

                    logger.Info(string.Format("VECashCard GetAccountInfo Success: AccountId: {0} Balance: {1}", transactionData.GetStoredValueCardNumber(), cashCardAccount.Accounts[0].CurrentBalance));
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (task.Result.StatusCode == HttpStatusCode.Forbidden && veCardPrefix != null && Regex.IsMatch(accountName, @"(^)" + veCardPrefix))
                {
                    // Expects a JSON body with a "detail" field. A missing field or a non-JSON
                    // body throws into the catch, which logs without saving.
                    ResultMessage = JObject.Parse(read.Result)["detail"].ToString();

                    transactionData.StoredValueInfo.StoredValueTransactionType = StoredValueTransactionType.EXISTINGACCOUNT;

                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transactionData);

                    // An '@' in the detail text is read as the existing account being known by
                    // email, otherwise by phone. StoredValueSearchAccount uses this when
                    // isAddingNewCard is set.
                    if(ResultMessage.Contains("@"))
                    {
                        isEmail = true;
                    }
                    else
                    {
                        isEmail = false;
                    }
                }
                else
                {
                    logger.Error(string.Format("UsConnect GetAccountInfo Error: ({0} {1})", read.Result, (int)task.Result.StatusCode));

                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        /// <summary>
        /// PUTs the full profile, including the PIN and Active = true, to
        /// /AccountHolders/{AccountHolderId}. Only the status code decides SUCCESS or FAILURE. The
        /// PIN is masked in the stored request copy after the body has been serialized.
        /// </summary>
        public void StoredValueVECardUpdateInfo(TransactionData transactionData)
        {
            // Set before the request, so HasPromotionCodes reports false for this flow even if the
            // call fails.
            isVECard = true;
            try
            {
                var request = GetClientRequest(HttpMethod.Put, "/AccountHolders/" + EscapeUriValue(transactionData.StoredValueInfo.AccountHolderId));

                var bodyInfo = new VECashAccountDetailsDto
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

                request.Content = new StringContent(JsonConvert.SerializeObject(bodyInfo), Encoding.UTF8, "application/json");
                bodyInfo.Password = "****";

                transactionData.TransactionRequest = JsonConvert.SerializeObject(bodyInfo);

                var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);

                task.Wait();
                var read = task.Result.Content.ReadAsStringAsync();
                read.Wait();

                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)task.Result.StatusCode, task.Result.ReasonPhrase, read.Result.Length);

                ResultMessage = string.Empty;

                if (task.Result.IsSuccessStatusCode)
                {
                    logger.Info("VECashCard Info Update Success: AccountId: " + transactionData.GetStoredValueCardNumber());
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;

                    creditHandlerService.SaveToDB(transactionData);
                }
                else
                {
                    logger.Error(string.Format("UsConnect Info Update Error: ({0} {1})", read.Result, (int)task.Result.StatusCode));

                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        /// <summary>
        /// Looks up an account holder by PIN plus a search string. When isAddingNewCard is set, the
        /// string is the email or phone from StoredValueInfo, chosen by isEmail; otherwise it is
        /// SearchEntry. In add-card mode a hit chains into StoredValueAddNewCardToAccount, which
        /// sets the final status. Otherwise the found holder replaces StoredValueInfo and is saved
        /// as SUCCESS.
        /// </summary>
        public void StoredValueSearchAccount(TransactionData transaction)
        {
            isVECard = true;
            try
            {
                HttpRequestMessage request;
                if (isAddingNewCard)
                {
                    if(isEmail)
                    {
                        request = GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeUriValue(transaction.StoredValueInfo.Email) + "&PIN=" + EscapeUriValue(transaction.StoredValueInfo.PinNumber));
                    }
                    else
                    {
                        request= GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeUriValue(transaction.StoredValueInfo.PhoneNumber) + "&PIN=" + EscapeUriValue(transaction.StoredValueInfo.PinNumber));
                    }
                }
                else
                {
                    request = GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeUriValue(transaction.StoredValueInfo.SearchEntry) + "&PIN=" + EscapeUriValue(transaction.StoredValueInfo.PinNumber));
                }

                var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);

                task.Wait();
                var read = task.Result.Content.ReadAsStringAsync();
                read.Wait();

                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)task.Result.StatusCode, task.Result.ReasonPhrase, read.Result.Length);

                if (task.Result.IsSuccessStatusCode)
                {
                    var cashCardAccount = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(read.Result);
                    if(isAddingNewCard)
                    {
                        // In add-card mode AccountId holds the holder's id, which
                        // StoredValueAddNewCardToAccount puts in its URL, and Barcode holds the
                        // newly scanned card.
                        transaction.StoredValueInfo = new AccountInfo()
                        {
                            AccountId = cashCardAccount.Id.ToString(),
                            Balance = (decimal)cashCardAccount.CurrentBalance,
                            Barcode = transaction.Barcode,
                            FirstName = cashCardAccount.FirstName,
                            LastName = cashCardAccount.LastName,
                            PhoneNumber = cashCardAccount.PhoneNumber,
                            Email = cashCardAccount.Email,
                            isSMSChecked = cashCardAccount.UsePhone,
                            isEmailChecked = cashCardAccount.UseEmail
                        };

                        // AccountHolderId is taken from the first linked account rather than from
                        // the holder object.
                        transaction.StoredValueInfo.AccountHolderId = cashCardAccount.Accounts[0].AccountHolderId.ToString();

                        // transaction.Barcode is overwritten only after StoredValueInfo.Barcode
                        // has captured the scanned value, so the add-card call still posts the new
                        // card's token.
                        transaction.Barcode = cashCardAccount.Accounts[0].Token;

                        transaction.TransactionMethod = TransactionMethod.MANUALENTRY;
                        StoredValueAddNewCardToAccount(transaction);
                    }
                    else
                    {
                        // The previous StoredValueTransactionType is carried into the new object,
                        // so a REGISTER or EXISTINGACCOUNT marker set earlier survives the lookup.
                        transaction.StoredValueInfo = new AccountInfo()
                        {
                            AccountHolderId = cashCardAccount.Id.ToString(),
                            Barcode = cashCardAccount.Accounts[0].Token,
                            Balance = (decimal)cashCardAccount.CurrentBalance,
                            FirstName = cashCardAccount.FirstName,
                            LastName = cashCardAccount.LastName,
                            PhoneNumber = cashCardAccount.PhoneNumber,
                            Email = cashCardAccount.Email,
                            isSMSChecked = cashCardAccount.UsePhone,
                            isEmailChecked = cashCardAccount.UseEmail,
                            StoredValueTransactionType = transaction.StoredValueInfo.StoredValueTransactionType                         
                        };

                        transaction.StoredValueInfo.AccountId = cashCardAccount.Accounts[0].Id.ToString();

                        transaction.Barcode = cashCardAccount.Accounts[0].Token;
                        transaction.TransactionMethod = TransactionMethod.MANUALENTRY;

                        logger.Info(string.Format("VECashCard GetAccountInfo Success: AccountId: {0} Balance: {1}",
                            transaction.GetStoredValueCardNumber(), cashCardAccount.Accounts[0].CurrentBalance));
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                        creditHandlerService.SaveToDB(transaction);
                    }
                }
                else if (task.Result.StatusCode == HttpStatusCode.Forbidden && veCardPrefix != null && Regex.IsMatch(accountName, @"(^)" + veCardPrefix))
                {
                    // Both failure branches put the numeric status, such as "403", in
                    // ResultMessage. The prefix-matching 403 skips the error log.
                    ResultMessage = ((int)task.Result.StatusCode).ToString();

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    ResultMessage = ((int)task.Result.StatusCode).ToString();
                    logger.Error(string.Format("VECashCard GetAccountInfo Error: ({0} {1})", read.Result, (int)task.Result.StatusCode));

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transaction);
                }
                // Reset after any response, but an exception leaves isAddingNewCard set for the
                // next search.
                isAddingNewCard = false;
            }
            catch (Exception e)
            {
                logger.Error(e, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// POSTs /AccountHolders/{AccountId}/accounts?token={Barcode} to attach a card to an
        /// existing holder. On a 403 for a prefix-matching accountName it stores the server's
        /// detail text in ResultMessage; other failures are only logged. Its catch logs without
        /// setting a status or saving.
        /// </summary>
        public void StoredValueAddNewCardToAccount(TransactionData transactionData)
        {
            isVECard = true;
            try
            {
                var request = GetClientRequest(HttpMethod.Post,
                                               "/AccountHolders/" + EscapeUriValue(transactionData.StoredValueInfo.AccountId) +
                                               "/accounts?token=" + EscapeUriValue(transactionData.StoredValueInfo.Barcode));
                var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);

                task.Wait();
                var read = task.Result.Content.ReadAsStringAsync();
                read.Wait();

                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)task.Result.StatusCode, task.Result.ReasonPhrase, read.Result.Length);
                ResultMessage = string.Empty;
                if (task.Result.IsSuccessStatusCode)
                {
                    var cashCardAccount = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(read.Result);

                    // Success replaces StoredValueInfo with only the returned id, first account
                    // token and balance, so the profile fields from the search are dropped.
                    transactionData.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = cashCardAccount.Id.ToString(),
                        Barcode = cashCardAccount.Accounts[0].Token,
                        Balance = (decimal)cashCardAccount.CurrentBalance
                    };


                    transactionData.Token = cashCardAccount.Accounts[0].Token;

                    logger.Info(string.Format("VECashCard GetAccountInfo Success: AccountId: {0} Balance: {1}", transactionData.GetStoredValueCardNumber(), cashCardAccount.Accounts[0].CurrentBalance));
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;

                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (task.Result.StatusCode == HttpStatusCode.Forbidden && veCardPrefix != null && Regex.IsMatch(accountName, @"(^)" + veCardPrefix))
                {
                    ResultMessage = JObject.Parse(read.Result)["detail"].ToString();

                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transactionData);
                }
                else
                {
                    logger.Error(string.Format("UsConnect GetAccountInfo Error: ({0} {1})", read.Result, (int)task.Result.StatusCode));

                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        /// <summary>
        /// Asks the API to start a PIN reset for SearchEntry through GET
        /// /AccountHolders/createReset. Only the status code decides SUCCESS or FAILURE; the body
        /// is not read beyond its length.
        /// </summary>
        public void StoredValuePinRecover(TransactionData transactionData)
        {
            isVECard = true;
            try
            {
                var request = GetClientRequest(HttpMethod.Get, "/AccountHolders/createReset?searchString=" + EscapeUriValue(transactionData.StoredValueInfo.SearchEntry));

                var task = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);

                task.Wait();
                var read = task.Result.Content.ReadAsStringAsync();
                read.Wait();

                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)task.Result.StatusCode, task.Result.ReasonPhrase, read.Result.Length);
                ResultMessage = string.Empty;
                if (task.Result.IsSuccessStatusCode)
                {
                    logger.Info("VECashCard Reset Pin- success. Search entry: " + transactionData.StoredValueInfo.SearchEntry);
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;

                    creditHandlerService.SaveToDB(transactionData);
                }
                else
                {
                    logger.Error("VECashCard Reset Pin- Error. Search entry: " + transactionData.StoredValueInfo.SearchEntry);
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;

                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        /// <summary>
        /// Percent-encodes one URL value, and both null and empty become an empty string. Example:
        /// "a b@c" becomes "a%20b%40c".
        /// </summary>
        private static string EscapeUriValue(object value)
        {
            var text = Convert.ToString(value);
            return string.IsNullOrEmpty(text) ? string.Empty : Uri.EscapeDataString(text);
        }

        /// <summary>
        /// Classifies every swipe, then picks the account number in this order: a non-empty
        /// Barcode, else 16 characters after ';' in the first COSIGNATURE track, else a non-empty
        /// Token. It throws when none exists. Example: a transaction with both a barcode and a
        /// cosignature swipe returns the barcode.
        /// </summary>
        public string GetStoredValueCardNumber(TransactionData transaction)
        {
            string retVal = string.Empty;

            transaction.CardSwipes.ForEach(x => GetCardDataType(x));

            if (!String.IsNullOrEmpty(transaction.Barcode))
            {
                retVal = transaction.Barcode;
            }
            else if (transaction.CardSwipes.Where(x => x.CardType == CardType.COSIGNATURE).Any())
            {

                var track2 = transaction.CardSwipes.Where(x => x.CardType == CardType.COSIGNATURE).FirstOrDefault().Track2Masked;
                // Example: ";6277221234567890=..." gives "6277221234567890". With no ';', IndexOf
                // returns -1 and the cut starts at index 0. Fewer than 16 characters after the
                // start throws ArgumentOutOfRangeException.
                retVal = track2.Substring(track2.IndexOf(";") + 1, 16);
            }
            else if (!string.IsNullOrEmpty(transaction.Token))
            {
                retVal = transaction.Token;
            }
            else
            {
                throw new Exception("GetStoredValueCardNumber Error - Unable to determine a valid Stored Value account number from the given transaction");
            }

            return retVal;
        }

        /// <summary>
        /// Stores a token without any remote call. A swiped COSIGNATURE track of at least 17
        /// characters, or a 14-character manual barcode, is accepted as SUCCESS. When those checks
        /// fail, Status is left as it was and the transaction is still saved; any other method is
        /// saved as FAILURE.
        /// </summary>
        private void RegisterToken(TransactionData transaction)
        {
            try
            {
                switch (transaction.TransactionMethod)
                {
                    case TransactionMethod.SWIPE:
                        var track2 = transaction.CardSwipes.Where(x => x.CardType == CardType.COSIGNATURE).FirstOrDefault();
                        // 17 characters covers a leading ';' plus the 16 that
                        // GetStoredValueCardNumber cuts out. If a Barcode is present, that method
                        // returns it instead of the track digits.
                        if (track2 != null && track2.Track2Masked.Length >= 17)
                        {
                            transaction.Token = GetStoredValueCardNumber(transaction);
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        }
                        break;
                    case TransactionMethod.MANUALENTRY:
                        // A null Barcode throws into the catch, which sets FAILURE but does not
                        // save.
                        if (transaction.Barcode.Length == 14)
                        {
                            transaction.Token = transaction.Barcode;
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        }
                        break;
                    default:
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        break;
                }

                creditHandlerService.SaveToDB(transaction);
            }
            catch (Exception e)
            {
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                logger.Error(e, "RegisterToken - An unhandled exception has occurred");
            }
        }

        private void UnregisterToken(TransactionData transaction)
        {
            try
            {
                if (!string.IsNullOrEmpty(transaction.Token))
                {
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                }
                else
                {
                    logger.Error("UnregisterToken - No Token provided");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                }

                creditHandlerService.SaveToDB(transaction);
            }
            catch (Exception e)
            {
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                logger.Error(e, "UnregisterToken - An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Depends on isVECard from the last routing call, so the answer follows the most recent
        /// IsBarcodePayment, ProcessTransaction or VE account call on this instance.
        /// </summary>
        public bool HasPromotionCodes()
        {
            if (isVECard)
            {
                return false;
            }

            return true;
        }

        public bool HasFingerprint()
        {
            return false;
        }

        public bool HasOfflineCC()
        {
            return false;
        }

        public bool HasNFC()
        {
            return true;
        }

        public bool DeviceDriven()
        {
            return false;
        }

        public bool HasAccountManagement()
        {
            return true;
        }
    }
}
