/*
 * Handles payment transactions against the ec2PortTypeClient SOAP service for a card-swipe
 * terminal and an e-commerce terminal, and hands plain credit-card charges to a Heartland
 * instance. The constructor starts a long-running task that identifies the card reader, fills the
 * reader prefix and type used by later requests, and then calls processUpdates for both terminals
 * once a day, saving a changed reader serial or a returned new password to configuration.
 * ProcessTransaction is the entry point: it records a new attempt, dispatches on TransactionType,
 * and finally moves a transaction still in PROCESSING to SUBMITTED. Most operations build a fresh
 * client, write a readable summary to TransactionRequest, append the response XML to
 * TransactionResult, set Status and persist through creditHandlerService.
 */
using DataModel;
using Newtonsoft.Json;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler.EPortConnect;
using Service.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using BindingElement = System.ServiceModel.Channels.BindingElement;
using ec2PortTypeClient = Service.CreditHandler.EPortConnect.ec2PortTypeClient;
using HttpsTransportBindingElement = System.ServiceModel.Channels.HttpsTransportBindingElement;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Service.CreditHandler
{
    /// <summary>
    /// Implements ICreditHandlerClient for stored-value accounts. The stored-value card-swipe path
    /// uses the CARDSWIPE_PROXIMITY terminal and the token path uses the ECOMMERCE terminal.
    /// Credit-card charges, including the card side of a reload, go through the injected Heartland
    /// handler.
    /// </summary>
    public class MoreHeartland : ICreditHandlerClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The default thread-pool scheduler, combined with the LongRunning option in the
        /// constructor, makes the update loop run on its own thread instead of occupying a pool
        /// worker.
        /// </summary>
        private static TaskScheduler scheduler = TaskScheduler.Default;

        /// <summary>
        /// Its token is checked at the top of every update-loop pass, and its wait handle is what
        /// the loop sleeps on. Cancelling it therefore wakes the loop at once and ends it at the
        /// next check.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        private IConfigurationService configurationService;

        /// <summary>
        /// Entry-type codes sent to the service with a card value. Of the four codes declared here,
        /// only the swipe and token codes are passed in the shown calls.
        /// </summary>
        private const string ENTRY_TYPE_SWIPE = "S";

        private const string ENTRY_TYPE_CONTACTLESS = "C";

        private const string ENTRY_TYPE_TOKEN = "K";

        private const string ENTRY_TYPE_MANUAL = "N";

        /// <summary>
        /// The transaction-result code sent with chargePlain and batch calls.
        /// </summary>
        private const string TRAN_RESULT_SUCCESS = "S";

        private const string TRAN_RESULT_CANCELLED = "C";

        /// <summary>
        /// Reader prefixes prepended to the configured card-swipe serial. For example, "K3MT" plus
        /// a configured "ABC123" gives the terminal id "K3MTABC123".
        /// </summary>
        private const string MAGTEK_SERIAL_NUMBER_PREFIX = "K3MT";

        private const string IDTECH_SERIAL_NUMBER_PREFIX = "K3IDT";

        private const string INGENICO_SERIAL_NUMBER_PREFIX = "K3IG";

        /// <summary>
        /// Transaction attribute strings. Token sales send the true form when transaction.Offline
        /// is set; every other call that sends one uses the false form.
        /// </summary>
        private const string TRAN_ATTR_OFFLINE_FALSE = "offline=false";

        private const string TRAN_ATTR_OFFLINE_TRUE = "offline=true";

        /// <summary>
        /// Written by ProcessUpdates on the background thread and read by every card-swipe request.
        /// Until that thread sets it, or when the reader's manufacturer matches no case, it stays
        /// empty, and the configured serial is sent without a prefix.
        /// </summary>
        private string serialNumberPrefix;

        /// <summary>
        /// The reader's own serial, compared against the configured card-swipe serial on each
        /// update pass. It stays null when the manufacturer is not recognised.
        /// </summary>
        private string serialNumber;

        /// <summary>
        /// A CardReaderType value stored as int. It is cast back to the enum name for request text
        /// and sent as a raw int to tokenizeEncrypted. It remains 0 when the manufacturer is not
        /// recognised.
        /// </summary>
        private int ReaderType;

        private IMagneticStripeReader msr;

        /// <summary>
        /// Supplies persistence (SaveToDB, SaveSalesToDB), attempt counting (NewAttempt) and the
        /// OnAuthorizationFailure hook, whose returned string is what gets logged.
        /// </summary>
        private ICreditHandlerService creditHandlerService;

        /// <summary>
        /// Performs the credit-card sale for SALES transactions without stored value and for credit
        /// reloads. Its isUSAT flag is switched on only around the reload charge.
        /// </summary>
        private Heartland heartland;

        /// <summary>
        /// Read once during construction, so a later configuration change is not reflected until a
        /// new instance is built.
        /// </summary>
        public string StoredValueName { get; private set; }

        /// <summary>
        /// Stores the dependencies, reads StoredValueName, and starts the update loop. The
        /// constructor returns before the loop has identified the reader, so the first transactions
        /// may run with an empty prefix and ReaderType 0.
        /// </summary>
        public MoreHeartland(IMagneticStripeReader msr, ICreditHandlerService creditHandlerService, IConfigurationService configurationService, Heartland heartland)
        {
            this.msr = msr;
            this.creditHandlerService = creditHandlerService;
            this.configurationService = configurationService;
            this.heartland = heartland;
            // The prefix must be non-null before the background task starts, because request
            // methods concatenate it right away.
            this.serialNumberPrefix = string.Empty;
            this.StoredValueName = this.configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_STOREDVALUENAME);
                        // Runs ProcessUpdates for the lifetime of the object, cancelled through
                        // cts. If cts is already cancelled when the task is scheduled, the
                        // delegate never starts.
                        Task.Factory.StartNew(delegate
            {
                ProcessUpdates();
            }, cts.Token, TaskCreationOptions.LongRunning, scheduler);
            this.heartland = heartland;
        }

        /// <summary>
        /// Creates a new client for one terminal type on every call, with its own endpoint,
        /// credentials and certificate taken from configuration. It returns null for an unknown
        /// type or when any step throws, which is why callers reach the service with the ?.
        /// operator.
        /// </summary>
        public ec2PortTypeClient GetClient(USATTerminalType terminalType)
        {
            ec2PortTypeClient client = null;

            try
            {
                HttpsTransportBindingElement httpsTransportBindingElement = new HttpsTransportBindingElement();

                // Both size limits are raised to Int32.MaxValue so that large SOAP replies are not
                // rejected by the transport's default caps.
                httpsTransportBindingElement.MaxBufferSize = Int32.MaxValue;
                httpsTransportBindingElement.MaxReceivedMessageSize = Int32.MaxValue;

                // The binding pairs MTOM encoding with SOAP 1.2 over HTTPS. The element order in
                // the CustomBinding, encoder first and transport last, is the order WCF requires.
                MtomMessageEncodingBindingElement mtomBindingElement = new MtomMessageEncodingBindingElement
                {
                    MessageVersion = MessageVersion.Soap12
                };

                CustomBinding customBinding = new CustomBinding(new BindingElement[] { mtomBindingElement, httpsTransportBindingElement });

                // ServicePointManager.SecurityProtocol is process-wide. Setting it here, on every
                // call, makes TLS 1.2 the only protocol for all ServicePointManager connections in
                // the process, not only this client.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                switch (terminalType)
                {
                    case USATTerminalType.CARDSWIPE_PROXIMITY:
                        // The card-swipe branch reads the URI, username, password and token
                        // settings for CARDSWIPE_PROXIMITY. The ECOMMERCE branch below mirrors it
                        // with the e-commerce settings.
                        client = new ec2PortTypeClient(customBinding, new EndpointAddress(configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_URI)));
                        client.ClientCredentials.UserName.UserName = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                        client.ClientCredentials.UserName.Password = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                        // The client certificate is built from the UTF-8 bytes of the token
                        // setting. A value X509Certificate2 cannot parse throws, which lands in
                        // the catch and makes the method return null.
                        client.ClientCredentials.ClientCertificate.Certificate = new X509Certificate2(System.Text.Encoding.UTF8.GetBytes(configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_TOKEN)));
                        break;
                    case USATTerminalType.ECOMMERCE:
                        client = new ec2PortTypeClient(customBinding, new EndpointAddress(configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_URI)));
                        client.ClientCredentials.UserName.UserName = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                        client.ClientCredentials.UserName.Password = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                        client.ClientCredentials.ClientCertificate.Certificate = new X509Certificate2(System.Text.Encoding.UTF8.GetBytes(configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_TOKEN)));
                        break;
                    default:
                        {
                            // Any other terminal type leaves client null, and null is returned
                            // after the error is logged.
                            logger.Error($"Unknown USAT terminal type");
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // Exceptions are swallowed here, so callers only see a null client.
                logger.Error(e, "An unhandled exception has occurred while Creating USAT client");
            }
            return client;
        }

        /// <summary>
        /// Identifies the reader once, then loops until cts is cancelled. Each pass syncs the
        /// card-swipe serial into configuration, calls processUpdates for the card-swipe terminal
        /// and then for the e-commerce terminal, and sleeps a day. The two terminal blocks have
        /// separate try blocks, so a failure in the first does not skip the second.
        /// </summary>
        public void ProcessUpdates()
        {
            // This is an exact, case-sensitive match on two manufacturer strings. Any other value
            // leaves serialNumber null, the prefix empty and ReaderType 0.
            switch (msr.GetManufacturer())
            {
                case "Ingenico":
                    this.serialNumber = msr.GetMfgSerialNumber(); // Only applicable for Ingenico, else use GetSerialNumber
                    this.serialNumberPrefix = INGENICO_SERIAL_NUMBER_PREFIX;
                    this.ReaderType = (int)CardReaderType.CARD_READER_INGENICO_TELIUM;
                    break;
                case "Magtek":
                    this.serialNumber = msr.GetSerialNumber();
                    this.serialNumberPrefix = MAGTEK_SERIAL_NUMBER_PREFIX;
                    this.ReaderType = (int)CardReaderType.CARD_READER_MAGTEK_MAGNESAFE;
                    break;
            }

            // The log line uses GetSerialNumber even for the branch that stored
            // GetMfgSerialNumber, so the logged value may differ from serialNumber.
            logger.Info("CreditHandlerClient USAT starting up Setting Up " + serialNumberPrefix + msr.GetSerialNumber());
            // One-second pause before the first pass. It ends early if cts is cancelled, in which
            // case the loop below does not run.
            cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 0, 1));

            while (!cts.IsCancellationRequested)
            {
                try
                {
                    string swipeKey = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);

                    // The reader's serial wins over configuration. When they differ, the reader
                    // value is saved and used for this pass. When serialNumber is null or empty,
                    // the configured value is used unchanged.
                    if (!String.IsNullOrEmpty(this.serialNumber) && swipeKey != this.serialNumber)
                    {
                        logger.Warn("USAT CARDSWIPE_PROXIMITY S/N changed " + swipeKey + "->" + this.serialNumber);
                        swipeKey = this.serialNumber;
                        configurationService.SaveToDB(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER, this.serialNumber, true, false);
                    }

                    string username = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                    string password = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                    // All three values must be non-empty. Otherwise the remote call is skipped,
                    // and only the error below is logged for this pass.
                    if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password) && !String.IsNullOrEmpty(swipeKey))
                    {
                        // The terminal id is the reader prefix plus swipeKey; for example, "K3IG"
                        // plus "123" gives "K3IG123". If GetClient returned null, response is
                        // null, and reading returnCode throws into this block's catch.
                        EC2ProcessUpdatesResponse response = this.GetClient(USATTerminalType.CARDSWIPE_PROXIMITY)?.processUpdates(username, password, this.serialNumberPrefix + swipeKey, 0, 2, String.Empty, String.Empty, String.Empty);

                        // Only RES_OK_NO_UPDATE counts as normal. Any other code, including other
                        // success codes, goes through OnAuthorizationFailure.
                        if (response.returnCode != (int)USATReturnCodeType.RES_OK_NO_UPDATE)
                        {
                            logger.Error(creditHandlerService.OnAuthorizationFailure($"Process Updates: Failure return code = {((USATReturnCodeType)response.returnCode).ToString()}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}"));
                        }
                        else
                        {
                            logger.Info($"Process Updates: return code = {((USATReturnCodeType)response.returnCode).ToString()}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");
                        }

                        // Only the password is rotated. The username setting is left as it is,
                        // despite the log wording, and the inner check repeats the outer one.
                        if (!String.IsNullOrEmpty(response.newPassword))
                        {
                            logger.Info("USAT ProcessUpdates New Username/Password Detected on CARDSWIPE_PROXIMITY:" + swipeKey + " - updating config");
                            if (!String.IsNullOrEmpty(response.newPassword))
                                configurationService.SaveToDB(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD, response.newPassword, true, false);
                        }
                    }
                    else
                    {
                        logger.Error("Missing required fields in USAT CARDSWIPE_PROXIMITY for ProcessUpdates");
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "An unhandled exception occurred in USAT CARDSWIPE_PROXIMITY ProcessUpdates");
                }
                
                try
                {
                    // The e-commerce username and password settings are read into mobileKey and
                    // clientId. They are sent in the username and password positions of each call.
                    string mobileKey = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                    string clientId = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                    string terminalSerialNumber = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);
                    if (!String.IsNullOrEmpty(mobileKey) && !String.IsNullOrEmpty(clientId) && !String.IsNullOrEmpty(terminalSerialNumber))
                    {
                        // The e-commerce serial is sent exactly as configured, without the reader
                        // prefix used for the card-swipe terminal.
                        EC2ProcessUpdatesResponse response = this.GetClient(USATTerminalType.ECOMMERCE)?.processUpdates(mobileKey, clientId, terminalSerialNumber, 0, 2, String.Empty, String.Empty, String.Empty);

                        if (response.returnCode != (int)USATReturnCodeType.RES_OK_NO_UPDATE)
                        {
                            logger.Error(creditHandlerService.OnAuthorizationFailure($"Process Updates: Failure return code = {((USATReturnCodeType)response.returnCode).ToString()}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}"));
                        }
                        else
                        {
                            logger.Info($"Process Updates: return code = {((USATReturnCodeType)response.returnCode).ToString()}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");
                        }

                        if (!String.IsNullOrEmpty(response.newPassword))
                        {
                            logger.Info("USAT ProcessUpdates New Username/Password Detected on ECOMMERCE:" + terminalSerialNumber + " - updating config");
                            if (!String.IsNullOrEmpty(response.newPassword))
                                configurationService.SaveToDB(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD, response.newPassword, true, false);
                        }
                    }
                    else
                    {
                        logger.Error("Missing required fields in USAT ECOMMERCE for ProcessUpdates");
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "An unhandled exception occurred in USAT ECOMMERCE ProcessUpdates");
                }

                // TimeSpan(1, 0, 0, 0) is one day. Cancelling cts wakes the wait early, and the
                // while condition then ends the loop.
                cts.Token.WaitHandle.WaitOne(new TimeSpan(1, 0, 0, 0));
            }
        }

        /// <summary>
        /// Looks up a stored-value account and fills transaction.StoredValueInfo. A swipe uses the
        /// card-swipe terminal with track 2, and a saved token uses the e-commerce terminal with
        /// CardId|Token. Status is set and the transaction is saved on every handled branch. An
        /// exception is only logged and leaves Status unchanged.
        /// </summary>
        public void GetAccountInfo(TransactionData transaction)
        {
            try
            {
                logger.Info($"USAT GetAccountInfo: Transaction: {transaction.TransactionId} Attempt: {transaction.NumberOfAttempts}");

                switch (transaction.TransactionMethod)
                {
                    case TransactionMethod.CARD_SWIPE:
                        {
                            // Picks the first swipe already marked STORED_VALUE.
                            // ProcessTransaction only classifies swipes for SALES, so for
                            // USER_ACCOUNT the CardType must have been set before this call.
                            var cardSwipe = transaction.CardSwipes.Where(cd => cd.CardType == CardType.STORED_VALUE).FirstOrDefault();
                            if (cardSwipe != null)
                            {
                                var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);

                                string storedValueSerialPrefix = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);
                                string username = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                                string password = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                                // The same prefix-plus-configured-serial id as in the update loop,
                                // for example "K3MT" plus "ABC123" giving "K3MTABC123".
                                string terminalSerialNumber = serialNumberPrefix + storedValueSerialPrefix;

                                // The recorded request text holds the track 2 length, never the
                                // track data itself.
                                transaction.TransactionRequest = String.Format("EPortConnectService.getCardInfoEncrypted(Username, Password, {0}, {1}, {2}, storedValueCard?.Track2, storedValueCard?.KeySerialNumber, TRAN_RESULT_SUCCESS, string.Empty);",
                                                                                 terminalSerialNumber, ((CardReaderType)ReaderType).ToString(), cardSwipe.Track2.Length);

                                EC2CardInfo response2 = client?.getCardInfoPlain(username, password, terminalSerialNumber, cardSwipe.Track2, ENTRY_TYPE_SWIPE, TRAN_ATTR_OFFLINE_FALSE);

                                // The += keeps XML from earlier attempts in TransactionResult, so
                                // the field grows with each call on the same transaction.
                                transaction.TransactionResult += response2.ToXml();
                            

                                // Anything but RES_OK is a failure. Only RES_FAILED together with
                                // the exact message "Authentication failure" is routed through
                                // OnAuthorizationFailure; every other failure is just logged.
                                if (response2.returnCode != (int)USATReturnCodeType.RES_OK)
                                {
                                    if(response2.returnCode == (int)USATReturnCodeType.RES_FAILED && response2.returnMessage == "Authentication failure")
                                        logger.Error(creditHandlerService.OnAuthorizationFailure($"GetAccountInfo getCardInfoEncrypted: {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}"));
                                    else
                                        logger.Error($"GetAccountInfo getCardInfoEncrypted: ReturnCode Failure = {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}), message = {response2.returnMessage}, terminal = {response2.serialNumber}");

                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                }
                                else
                                {
                                    logger.Info($"GetAccountInfo getCardInfoEncrypted: ReturnCode Success = {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}), message = {response2.returnMessage}, terminal = {response2.serialNumber}");
                                    // Balance comes from balanceAmount through ToCurrency, and
                                    // Attributes is the service's attribute string converted to a
                                    // dictionary.
                                    AccountInfo accountInfo = new AccountInfo
                                    {
                                        AccountId = response2.cardId.ToString(),
                                        Balance = response2.balanceAmount.ToCurrency(),
                                        Attributes = response2.attributes.USATAttributesToDictionary()
                                    };

                                    // consumerId is stored among the attributes because Reload
                                    // later requires that key, for both the credit path and the
                                    // cash path.
                                    accountInfo.Attributes.Add("consumerId", response2.consumerId.ToString());
                                    transaction.StoredValueInfo = accountInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                }

                            }
                            else
                            {
                                logger.Error("USAT GetCardInfo was passed an null card swipe");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            }

                            // Reached after both success and failure of the swipe lookup, so the
                            // outcome is always persisted.
                            creditHandlerService.SaveToDB(transaction);
                        }
                        break;
                    case TransactionMethod.TOKEN:
                        {
                            if (transaction.Token != null)
                            {
                                // The stored token is parsed back into CardId and Token and sent
                                // as "CardId|Token"; for example, CardId "42" and Token "AB12"
                                // give "42|AB12".
                                USATCardToken cardToken = transaction.Token.ToUSATCardToken();

                                string token = cardToken.CardId + "|" + cardToken.Token;

                                var client = GetClient(USATTerminalType.ECOMMERCE);

                                string mobileKey = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                                string clientId = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                                string terminalSerialNumber = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);

                                // The request text records only TokenIdentity, not the token
                                // value.
                                transaction.TransactionRequest = String.Format("EPortConnectService.getCardInfoPlain(Username, Password, " + terminalSerialNumber + ", ID# " + transaction.TokenIdentity + ", ENTRY_TYPE_TOKEN, string.Empty");

                                // An empty attribute string is sent here instead of the offline
                                // flag used for swipes.
                                EC2CardInfo response2 = client?.getCardInfoPlain(mobileKey, clientId, terminalSerialNumber, token, ENTRY_TYPE_TOKEN, string.Empty);

                                transaction.TransactionResult += response2.ToXml();
                                

                                // The same outcome rules as the swipe branch: RES_OK means
                                // success, and an authentication failure is reported through
                                // OnAuthorizationFailure.
                                if (response2.returnCode != (int)USATReturnCodeType.RES_OK)
                                {
                                    if (response2.returnCode == (int)USATReturnCodeType.RES_FAILED && response2.returnMessage == "Authentication failure")
                                        logger.Error(creditHandlerService.OnAuthorizationFailure($"GetAccountInfo getCardInfoPlain: {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}"));
                                    else
                                        logger.Error($"GetAccountInfo getCardInfoPlain: ReturnCode Failure = {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}), message = {response2.returnMessage}, terminal = {response2.serialNumber}");

                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                }
                                else
                                {
                                    logger.Info($"GetAccountInfo getCardInfoPlain: ReturnCode Success = {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}), message = {response2.returnMessage}, terminal = {response2.serialNumber}");
                                    AccountInfo accountInfo = new AccountInfo
                                    {
                                        AccountId = response2.cardId.ToString(),
                                        Balance = response2.balanceAmount.ToCurrency(),
                                        Attributes = response2.attributes.USATAttributesToDictionary()
                                    };

                                    // Added for the same reason as in the swipe branch: Reload
                                    // looks for consumerId.
                                    accountInfo.Attributes.Add("consumerId", response2.consumerId.ToString());
                                    transaction.StoredValueInfo = accountInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                }
                            }
                            else
                            {
                                logger.Error("USAT GetCardInfo was passed an null transaction Token (ID:" + transaction.TokenIdentity + ")");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            }

                            creditHandlerService.SaveToDB(transaction);
                        }
                        break;
                    default:
                        {
                            // Any method other than CARD_SWIPE or TOKEN fails immediately and is
                            // saved.
                            logger.Error($"USAT GetAccountInfo was passed an invalid TransactionMethod ({transaction.TransactionMethod})");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            creditHandlerService.SaveToDB(transaction);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Only logged. Status is not changed and nothing is saved, so ProcessTransaction
                // may later move a PROCESSING transaction to SUBMITTED.
                logger.Error(e, "USAT an unhandled exception has occurred while trying to GetCardInfo on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Charges a stored-value account for the transaction's grand total, by swipe on the
        /// card-swipe terminal or by token on the e-commerce terminal. When the service asks for a
        /// new transaction id, the method re-enters itself. Success saves the sale and then the
        /// transaction. An exception is only logged.
        /// </summary>
        public void CreditSale(TransactionData transaction)
        {
            try
            {
                // Read at the top of each call. A retry re-enters the method after replacing
                // TransactionId, so the id is read again at that point.
                long usatTransactionId = transaction.GetUSATTransactionID();

                logger.Info($"USAT CreditSale: Transaction: {transaction.TransactionId} {transaction.TransactionMethod} Attempt: {transaction.NumberOfAttempts}");

                switch (transaction.TransactionMethod)
                {
                    case TransactionMethod.CARD_SWIPE:
                        {
                            //Sale using Card swipe from Card Holder
                            var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);
                            string storedValueSerialPrefix = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);
                            string username = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                            string password = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                            string terminalSerialNumber = serialNumberPrefix + storedValueSerialPrefix;
                            // The grand total converted with ToIntegerCurrency is the amount sent
                            // to chargePlain.
                            long amount = transaction.GetGrandTotal().ToIntegerCurrency();

                            // Unlike GetAccountInfo, this takes the first swipe of any CardType,
                            // not only STORED_VALUE.
                            CardData cardData = transaction.CardSwipes.FirstOrDefault();

                            if (cardData != null)
                            {
                                // The request text logs the username and the track length, with 0
                                // when Track2 is null.
                                transaction.TransactionRequest = String.Format("EPortConnectService.chargePlain({0}, password, {1}, {2}, {3},{4}, ENTRY_TYPE_SWIPE, TRAN_RESULT_SUCCESS, string.Empty, TRAN_ATTR_OFFLINE_FALSE;", username, terminalSerialNumber, usatTransactionId, amount, cardData.Track2?.Length ?? 0);

                                EC2AuthResponse response2 = client?.chargePlain(username, password, terminalSerialNumber, usatTransactionId, amount, cardData.Track2, ENTRY_TYPE_SWIPE, TRAN_RESULT_SUCCESS, String.Empty, TRAN_ATTR_OFFLINE_FALSE);

                                transaction.TransactionResult += response2.ToXml();

                                // A charge needs RES_APPROVED, which is a different code from the
                                // RES_OK used for card lookups.
                                if (response2.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                                {
                                    // When actionCode is 1 and newTranId is non-zero,
                                    // TransactionId is replaced and the whole sale runs again. The
                                    // inner call sets Status and saves, so this level does
                                    // neither. The recursion repeats for as long as the service
                                    // keeps returning this pair.
                                    if (response2.actionCode == 1 && response2.newTranId != 0)
                                    {
                                        logger.Info($"USAT actionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response2.newTranId}");

                                        transaction.TransactionId = response2.newTranId.ToString();
                                        CreditSale(transaction);
                                    }
                                    else if (response2.returnCode == (int)USATReturnCodeType.RES_FAILED && response2.returnMessage == "Authentication failure")
                                    {
                                        logger.Error(creditHandlerService.OnAuthorizationFailure($"CreditSale chargeEncrypted: {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}"));
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                    else
                                    {
                                        logger.Error($"CreditSale chargeEncrypted: ReturnCode Failure {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}");
                                        // On a decline, StoredValueInfo is replaced by an object
                                        // holding only the card id, which discards any attributes
                                        // and balance from an earlier lookup.
                                        transaction.StoredValueInfo = new AccountInfo
                                        {
                                            AccountId = response2.cardId.ToString()
                                        };
                                        // The whole accumulated TransactionResult is searched for
                                        // this message, so the text in an earlier response on the
                                        // same transaction also sets InsufficientFunds.
                                        if (transaction.TransactionResult.Contains("Please replenish your MORE card")) { transaction.InsufficientFunds = true; }
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                }
                                else
                                {
                                    logger.Info($"CreditSale chargeEncrypted: ReturnCode Success = {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}");
                                    AccountInfo accountInfo = new AccountInfo { AccountId = response2.cardId.ToString(), Attributes = response2.attributes.USATAttributesToDictionary() };
                                    // TryGetValue overwrites this initial "0" on both hit and
                                    // miss. When the attribute is absent, Balance is simply left
                                    // unset.
                                    string adjustedBalanceAmount = "0";
                                    if (accountInfo.Attributes.TryGetValue("adjustedBalanceAmount", out adjustedBalanceAmount))
                                    {
                                        // Int64.Parse throws on a non-numeric value. The exception
                                        // reaches the outer catch, which only logs, so Status
                                        // stays unchanged.
                                        accountInfo.Balance = Int64.Parse(adjustedBalanceAmount).ToCurrency();
                                    }

                                    transaction.StoredValueInfo = accountInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                                    // The sale is recorded before the transaction itself is saved.
                                    creditHandlerService.SaveSalesToDB(transaction);
                                    creditHandlerService.SaveToDB(transaction);
                                }
                            }
                            else
                            {
                                logger.Error("USAT CreditSale: Missing CardData - Failed");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                        }
                        break;
                    case TransactionMethod.TOKEN:
                        {
                            // The token branch reads the e-commerce credentials and serial, and it
                            // fails without a remote call when no token is stored.
                            var client = GetClient(USATTerminalType.ECOMMERCE);
                            string mobileKey = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                            string clientId = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                            string tSerialNumber = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);
                            long amount = transaction.GetGrandTotal().ToIntegerCurrency();

                            //Sale using Saved Account information
                            if (transaction.Token != null)
                            {
                                USATCardToken cardToken = transaction.Token.ToUSATCardToken();

                                // Only the token branch honours transaction.Offline. The swipe
                                // branch always sends offline=false.
                                var isOffline = transaction.Offline ? TRAN_ATTR_OFFLINE_TRUE : TRAN_ATTR_OFFLINE_FALSE;
                                // The amount is formatted with "c", so the request text follows
                                // the current culture's currency format.
                                transaction.TransactionRequest = String.Format("EPortConnectService.chargePlain(Username, Password, {0}, {1}, {2}, ID# {3}, ENTRY_TYPE_TOKEN, TRAN_RESULT_SUCCESS, string.Empty, {4});",
                                                                        tSerialNumber, usatTransactionId, amount.ToCurrency().ToString("c"), transaction.TokenIdentity, isOffline);

                                // The same "CardId|Token" value as in GetAccountInfo.
                                EC2AuthResponse response2 = client?.chargePlain(mobileKey, clientId, tSerialNumber, usatTransactionId, amount, cardToken.CardId + "|" + cardToken.Token, ENTRY_TYPE_TOKEN, TRAN_RESULT_SUCCESS, String.Empty, isOffline);

                                transaction.TransactionResult += response2.ToXml();

                                if (response2.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                                {
                                    // The same retry rule as the swipe branch: the re-entered
                                    // CreditSale handles status and saving.
                                    if (response2.actionCode == 1 && response2.newTranId != 0)
                                    {
                                        logger.Info($"USAT actionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response2.newTranId}");

                                        transaction.TransactionId = response2.newTranId.ToString();
                                        CreditSale(transaction);
                                    }
                                    else if (response2.returnCode == (int)USATReturnCodeType.RES_FAILED && response2.returnMessage == "Authentication failure")
                                    {
                                        logger.Error(creditHandlerService.OnAuthorizationFailure($"CreditSale chargeEncrypted: {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}"));
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                    else
                                    {
                                        logger.Error($"CreditSale chargeEncrypted: ReturnCode Failure {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}");
                                        transaction.StoredValueInfo = new AccountInfo
                                        {
                                            AccountId = response2.cardId.ToString()
                                        };
                                        // As in the swipe branch, this searches every response
                                        // appended so far.
                                        if (transaction.TransactionResult.Contains("Please replenish your MORE card")) { transaction.InsufficientFunds = true; }
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                }
                                else
                                {
                                    logger.Info($"Authorize Purchase: return code = {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}), message = {response2.returnMessage}, terminal = {response2.serialNumber}");
                                    AccountInfo accountInfo = new AccountInfo { AccountId = response2.cardId.ToString(), Attributes = response2.attributes.USATAttributesToDictionary() };
                                    string adjustedBalanceAmount = "0";
                                    // Same balance rule: an absent adjustedBalanceAmount leaves
                                    // Balance unset, and a non-numeric one throws into the outer
                                    // catch.
                                    if (accountInfo.Attributes.TryGetValue("adjustedBalanceAmount", out adjustedBalanceAmount))
                                    {
                                        accountInfo.Balance = Int64.Parse(adjustedBalanceAmount).ToCurrency();
                                    }

                                    transaction.StoredValueInfo = accountInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                                    creditHandlerService.SaveSalesToDB(transaction);
                                    creditHandlerService.SaveToDB(transaction);
                                }
                            }
                            else
                            {
                                logger.Error("CreditSale Sale: Missing Token - Failure");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                        }
                        break;
                    default:
                        {
                            // Any method other than CARD_SWIPE or TOKEN fails and is saved.
                            logger.Error($"CreditSale - Failure - Unknown TransactionMethod {transaction.TransactionMethod}");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            creditHandlerService.SaveToDB(transaction);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Only logged. Status and saving are left to ProcessTransaction's PROCESSING
                // check.
                logger.Error(e, "USAT an unhandled exception has occurred while trying to ChargeEncrypted on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Adds ReloadAmount to a stored-value account. For swipe or token it first charges a
        /// credit card through Heartland and then calls replenishCash. For CASH it calls
        /// replenishCash directly, looking up missing account ids first. A new-transaction-id reply
        /// re-enters the method from the top.
        /// </summary>
        public void Reload(TransactionData transaction)
        {
            try
            {
                long usatTransactionId = transaction.GetUSATTransactionID();

                logger.Info($"USAT Reload - Transaction: {transaction.TransactionId} {transaction.TransactionMethod} Attempt: {transaction.NumberOfAttempts}");

                // The client and card-swipe settings are fetched before the switch, so every
                // method, including the default branch, pays for building a client.
                var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);
                string terminalSerialPrefix = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);
                string username = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                string password = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                // Both reload paths send this prefixed card-swipe terminal id.
                string terminalSerialNumber = serialNumberPrefix + terminalSerialPrefix;

                switch (transaction.TransactionMethod)
                {
                    case TransactionMethod.CARD_SWIPE:
                    case TransactionMethod.TOKEN:
                        // StoredValueInfo must already be present, for example from an earlier
                        // GetAccountInfo call.
                        if (transaction.StoredValueInfo != null)
                        {
                            // Card is being reloaded using a Credit Card
                            transaction.Sale = new Sale
                            {
                                TransactionDate = DateTime.Now,
                                PaymentTypeId = DataModel.PaymentTypes.CreditCard,
                                GrandTotal = transaction.ReloadAmount,
                                SaleItems = new List<SaleItem>()
                                {
                                    new SaleItem(){Price = transaction.ReloadAmount, Quantity = 1, ProductName = "USAT - More Card Reload", ProductCode = "MoreCardReload"}
                                }
                            };

                            // Get Card Data
                            var cardData = transaction.CardSwipes.Where(x => x.CardType == CardType.CREDIT).FirstOrDefault();

                            // This path needs a swipe marked CREDIT and a consumerId attribute,
                            // such as the one GetAccountInfo adds. Without both it fails as
                            // "Unable to determine stored value type".
                            if (cardData != null && transaction.StoredValueInfo.Attributes.ContainsKey("consumerId"))
                            {
                                //Call Heartland for the CreditSale
                               heartland.isUSAT = true;
                                heartland.CreditSale(transaction);
                                heartland.isUSAT = false;

                                // The account is replenished only if the card charge recorded
                                // SUCCESS on ReloadTransaction. Otherwise this method sets no
                                // status and saves nothing here.
                                if (transaction.ReloadTransaction.Status == CreditHandlerTransactionStatus.SUCCESS)
                                {
                                    // This label is used only in the request text. The replenish
                                    // call itself carries no entry type.
                                    var entryType = cardData.Contactless ? "ENTRY_TYPE_CONTACTLESS" : "ENTRY_TYPE_SWIPE";

                                    transaction.TransactionRequest = String.Format("EPortConnectService.replenishEncrypted(Username, Password, {0}, {1}, {2}, {3}, {4}, cardData?.Track2, cardData?.KeySerialNumber, {5}, {6}, {7}, string.Empty);",
                                                                                  terminalSerialNumber,
                                                                                  usatTransactionId,
                                                                                  transaction.ReloadAmount.ToIntegerCurrency(),
                                                                                  ((CardReaderType)ReaderType).ToString(),
                                                                                  cardData.Track2.Length,
                                                                                  entryType,
                                                                                  transaction.StoredValueInfo.AccountId,
                                                                                  transaction.StoredValueInfo.Attributes["consumerId"]
                                                                                  );

                                    // Despite the request text, replenishCash is called. The
                                    // account id and consumerId are parsed with Int32.Parse, and a
                                    // non-numeric or out-of-range value throws into the outer
                                    // catch.
                                    EC2ReplenishResponse response2 = client?.replenishCash(username,
                                                                                            password,
                                                                                            terminalSerialNumber,
                                                                                            usatTransactionId,
                                                                                            transaction.ReloadAmount.ToIntegerCurrency(),
                                                                                            Int32.Parse(transaction.StoredValueInfo.AccountId),
                                                                                            Int32.Parse(transaction.StoredValueInfo.Attributes["consumerId"]),
                                                                                            TRAN_ATTR_OFFLINE_FALSE
                                                                                            );

                                    transaction.TransactionResult += response2.ToXml();
                                    

                                    // A retry re-enters Reload from the top with the new
                                    // TransactionId. Every step above runs again for this path,
                                    // including building the sale and the Heartland charge.
                                    if (response2.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                                    {
                                        if (response2.actionCode == 1 && response2.newTranId != 0)
                                        {
                                            logger.Info($"USAT Reload - ActionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response2.newTranId}");

                                            transaction.TransactionId = response2.newTranId.ToString();
                                            Reload(transaction);
                                        }
                                        else if (response2.returnCode == (int)USATReturnCodeType.RES_FAILED && response2.returnMessage == "Authentication failure")
                                        {
                                            logger.Error(creditHandlerService.OnAuthorizationFailure($"Reload replenishEncrypted: {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}"));
                                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        }
                                        else
                                        {
                                            logger.Error($"Reload replenishEncrypted: ReturnCode Failure {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}");
                                            // On failure, the stored AccountId is overwritten with
                                            // the card id the service returned.
                                            transaction.StoredValueInfo.AccountId = response2.cardId.ToString();
                                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        }
                                    }
                                    else
                                    {
                                        logger.Info($"Reload replenishEncrypted: ReturnCode Success {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}");
                                        // On success, the balance comes from
                                        // replenishBalanceAmount and the sale is recorded. The
                                        // transaction itself is saved once below.
                                        transaction.StoredValueInfo.Balance = response2.replenishBalanceAmount.ToCurrency();
                                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                        creditHandlerService.SaveSalesToDB(transaction);
                                    }

                                    // Runs after every outcome of the replenish call. After a
                                    // retry, this saves the transaction again even though the
                                    // inner call already saved it.
                                    creditHandlerService.SaveToDB(transaction);
                                }
                            }
                            else
                            {
                                logger.Error("USAT CC Reload - Unable to determine stored value type");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                        }
                        else
                        {
                            logger.Error("USAT CC Reload - Missing Stored Value Info - Failed");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            creditHandlerService.SaveToDB(transaction);
                        }
                        break;

                    case TransactionMethod.CASH:
                        if (transaction.StoredValueInfo != null)
                        {
                            // A second client is built here, replacing the one created before the
                            // switch.
                            client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);

                            string consumerId = String.Empty;
                            // Evaluation short-circuits here. If AccountId is empty, TryGetValue
                            // is never called and consumerId stays empty even when the attribute
                            // exists. If AccountId is set but the attribute is missing,
                            // TryGetValue sets consumerId to null. Either way the lookup below is
                            // attempted.
                            if (String.IsNullOrEmpty(transaction.StoredValueInfo.AccountId) || !transaction.StoredValueInfo.Attributes.TryGetValue("consumerId", out consumerId))
                            {
                                logger.Warn("USAT Reload Cash - missing required AccountId/ConsumerId - attempting to retreive via call to USAT");

                                var cardSwipe = transaction.CardSwipes.Where(cd => cd.CardType == CardType.STORED_VALUE).FirstOrDefault();
                                if (cardSwipe != null)
                                {
                                    // The lookup uses the first STORED_VALUE swipe, with the same
                                    // card-swipe credentials and terminal id as GetAccountInfo.
                                    EC2CardInfo response1 = client?.getCardInfoPlain(username, password, terminalSerialNumber, cardSwipe.Track2, ENTRY_TYPE_SWIPE, TRAN_ATTR_OFFLINE_FALSE);
                                    // Only RES_OK fills the ids. Any other code leaves them empty,
                                    // so the check below fails the reload.
                                    if (response1.returnCode == (int)USATReturnCodeType.RES_OK)
                                    {
                                        transaction.StoredValueInfo.AccountId = response1.cardId.ToString();
                                        // The chained assignment updates both the attribute and
                                        // the local consumerId. The replenish call below reads the
                                        // attribute, while the emptiness check reads the local.
                                        transaction.StoredValueInfo.Attributes["consumerId"] = consumerId = response1.consumerId.ToString();
                                    }
                                }
                                else
                                {
                                    logger.Error("USAT Reload Cash - failed retreiving required AccountId/ConsumerId");
                                }
                            }

                            // Both ids are required. Otherwise the reload fails and is saved
                            // without a remote call.
                            if (!String.IsNullOrEmpty(transaction.StoredValueInfo.AccountId) && !String.IsNullOrEmpty(consumerId))
                            {
                                transaction.TransactionRequest = String.Format("EPortConnectService.replenishCash(Username, Password, {0}, {1}, {2}, {3}, {4}, string.Empty);", 
                                    terminalSerialNumber, usatTransactionId, transaction.ReloadAmount.ToIntegerCurrency(), transaction.StoredValueInfo.AccountId, consumerId);

                                // The ids are parsed with Int32.Parse as in the credit path. A
                                // non-numeric value throws into the outer catch, which only logs.
                                EC2ReplenishResponse response2 = client?.replenishCash(username,
                                                                                        password,
                                                                                        terminalSerialNumber,
                                                                                        usatTransactionId,
                                                                                        transaction.ReloadAmount.ToIntegerCurrency(),
                                                                                        Int32.Parse(transaction.StoredValueInfo.AccountId),
                                                                                        Int32.Parse(transaction.StoredValueInfo.Attributes["consumerId"]),
                                                                                        TRAN_ATTR_OFFLINE_FALSE
                                                                                        );

                                transaction.TransactionResult += response2.ToXml();

                                if (response2.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                                {
                                    // The same re-entry rule as the credit path: Reload runs again
                                    // from the top with the new TransactionId.
                                    if (response2.actionCode == 1 && response2.newTranId != 0)
                                    {
                                        logger.Info($"USAT actionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response2.newTranId}");

                                        transaction.TransactionId = response2.newTranId.ToString();
                                        Reload(transaction);
                                    }
                                    else if (response2.returnCode == (int)USATReturnCodeType.RES_FAILED && response2.returnMessage == "Authentication failure")
                                    {
                                        logger.Error(creditHandlerService.OnAuthorizationFailure($"Reload replenishEncrypted: {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}"));
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    }
                                    else if (response2.returnCode == (int)USATReturnCodeType.RES_FAILED && response2.returnMessage == "Temporary processing issue Please try again")
                                    {
                                        logger.Warn($"USAT Temporary processing issue. Please try again - TransactionId:{transaction.Id} ReloadAmount:{transaction.ReloadAmount}");
                                    }
                                    else
                                    {
                                        logger.Error($"Reload replenishCash: ReturnCode Failure = {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}");
                                        // As in the credit path, a failure overwrites AccountId
                                        // with the card id the service returned.
                                        transaction.StoredValueInfo.AccountId = response2.cardId.ToString();
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    }
                                }
                                else
                                {
                                    logger.Info($"Reload replenishCash: ReturnCode Success = {((USATReturnCodeType)response2.returnCode).ToString()}({response2.returnCode}) {response2.returnMessage}, terminal = {response2.serialNumber}");
                                    transaction.StoredValueInfo.Balance = response2.replenishBalanceAmount.ToCurrency();
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                                    // The sale is recorded only on approval. The transaction is
                                    // saved once below for every outcome.
                                    creditHandlerService.SaveSalesToDB(transaction);
                                }

                                creditHandlerService.SaveToDB(transaction);
                            }
                            else
                            {
                                logger.Error("USAT Cash Reload - Unable to determine stored value type");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                        }
                        else
                        {
                            logger.Error("USAT Cash Reload - Missing Stored Value Info - Failed");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            creditHandlerService.SaveToDB(transaction);
                        }
                        break;

                    default:
                        // Unknown methods fail and are saved. The client and settings fetched
                        // above go unused.
                        logger.Error($"USAT Reload - Failure - Unknown TransactionMethod {transaction.TransactionMethod}");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                        break;
                }
            }
            catch (Exception e)
            {
                // Only logged. Status is not changed, and nothing is saved here.
                logger.Error(e, "USAT an unhandled exception has occurred while trying to Reload account on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Sends each transaction's grand total to the batch call on the card-swipe terminal, one
        /// by one. Each transaction gets its own try, so one failure does not stop the rest, and
        /// every transaction is saved with SUCCESS or FAILURE.
        /// </summary>
        public void BatchTransactions(List<TransactionData> transactions)
        {
            foreach (var transaction in transactions)
            {
                try
                {
                    // The client and settings are rebuilt for every transaction in the list, so a
                    // configuration change made between items is picked up.
                    var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);
                    string storedValueSerialPrefix = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);
                    string username = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                    string password = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                    string terminalSerialNumber = serialNumberPrefix + storedValueSerialPrefix;

                    long amount = transaction.GetGrandTotal().ToIntegerCurrency();
                    long usatTransactionId = transaction.GetUSATTransactionID();

                    logger.Info($"EPortConnectService.EC2Response response = client?.batch(Username, Password, {terminalSerialNumber}, {usatTransactionId}, {amount}, TRAN_RESULT_SUCCESS, string.Empty, string.Empty)");
                    // If the client is null, response is null, and the returnCode read below
                    // throws into this transaction's catch.
                    EC2Response response = client?.batch(username, password, terminalSerialNumber, usatTransactionId, amount, TRAN_RESULT_SUCCESS, String.Empty, String.Empty);

                    // Any code other than RES_OK marks the item as failed.
                    if (response.returnCode != (int)USATReturnCodeType.RES_OK)
                    {
                        logger.Error($"USAT Batch: RES_FAILED - AddToBatch Failed");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    }
                    else
                    {
                        logger.Info($"BatchResponse - {response.returnCode} {response.returnMessage}");
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    }

                    creditHandlerService.SaveToDB(transaction);
                }
                catch (Exception e)
                {
                    // Unlike the single-transaction methods, an exception here still sets FAILURE
                    // and saves.
                    logger.Error(e, "USAT an unhandled exception has occurred while trying to BatchTransactions on Transaction:" + transaction.TransactionId);
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
        }

        /// <summary>
        /// The single entry point for a transaction. It counts the attempt, runs the handler for
        /// its TransactionType, and turns any status still PROCESSING into SUBMITTED.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            this.creditHandlerService.NewAttempt(transaction);

            switch (transaction.TransactionType)
            {
                case TransactionType.SALES:
                    // Every swipe is classified by its masked track before IsStoredValue and the
                    // payment choice below are evaluated.
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                    //Charge the USAT card (if any)
                    if (transaction.IsStoredValue())
                    {
                        // Stored value takes precedence. The Heartland charge is reached only when
                        // there is no stored value and the grand total is above 0. Otherwise the
                        // zero-amount branch records success without any remote call.
                        this.CreditSale(transaction);
                    }

                    //Charge the payment card (if any)
                    else if (transaction.GetGrandTotal() > 0)
                    {
                        //Charge the credit card using a Sale via Heartland (we let Heartland handle what type of transaction it is - (CC/EMV))
                        this.heartland.CreditSale(transaction);
                    }

                    //Neither -  set transaction to Success (valueTransfer)
                    else
                    {
                        //No money exchanged so just record the transaction as a SUCCESS
                        transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                        // The id is Unix seconds for the current moment, so two zero-amount
                        // transactions within the same second get the same id.
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        // The sale is recorded only when no reload amount is attached, but the
                        // transaction is saved either way.
                        if (transaction.ReloadAmount == 0)
                            this.creditHandlerService.SaveSalesToDB(transaction);
                        creditHandlerService.SaveToDB(transaction);
                    }
                    break;

                case TransactionType.USER_ACCOUNT:
                    // Account lookup, reload and token registration below each set their own
                    // status. Any path they leave as PROCESSING is moved to SUBMITTED at the end
                    // of this method.
                    this.GetAccountInfo(transaction);
                    break;

                case TransactionType.RELOAD:
                    this.Reload(transaction);
                    break;

                case TransactionType.TOKEN_REGISTER:
                    this.RegisterToken(transaction);
                    break;

                case TransactionType.TOKEN_UNREGISTER:
                    this.UnregisterToken(transaction);
                    break;

                case TransactionType.ENROLLMENT:
                    // ENROLLMENT is a known type, but it always fails here.
                    logger.Error("USAT - TransactionType: " + transaction.TransactionType.ToString() + " is unsupported");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;

                default:
                    logger.Error("USAT - TransactionType: " + transaction.TransactionType.ToString() + " is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;
            }

            // Update Transaction Status to Submitted if still in Processing state
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                // Covers paths that set no status: exceptions only logged in GetAccountInfo,
                // CreditSale and Reload, a reload whose card charge did not succeed, the
                // temporary-issue reply, and token registration without the needed card data.
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Tokenizes a stored-value swipe on the e-commerce terminal and stores the resulting token
        /// as XML in transaction.Token. Without StoredValueInfo or a STORED_VALUE swipe, it returns
        /// with no status change and no save.
        /// </summary>
        private void RegisterToken(TransactionData transaction)
        {
            try
            {
                var client = GetClient(USATTerminalType.ECOMMERCE);

                string mobileKey = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                string clientId = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                string terminalSerialNumber = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);

                if (transaction.StoredValueInfo != null)
                {
                    // Only a swipe marked STORED_VALUE is tokenized.
                    CardData cardData = transaction.CardSwipes.Where(x => x.CardType == CardType.STORED_VALUE).FirstOrDefault();

                    if (cardData != null)
                    {
                        long usatTransactionId = transaction.GetUSATTransactionID();

                        // billingPostalCode is read with the indexer, so the attribute is expected
                        // to be present in StoredValueInfo.
                        transaction.TransactionRequest = String.Format("EPortConnectService.tokenizeEncrypted(Username, Password, {0}, {1}, {2}, {3}, cardData?.Track2, cardData?.KeySerialNumber, {4}, string.Empty, string.Empty)",
                            terminalSerialNumber, usatTransactionId, ((CardReaderType)ReaderType).ToString(), cardData.Track2.Length, transaction.StoredValueInfo.Attributes["billingPostalCode"]);

                        // ReaderType is sent as its int value. The track length and key serial
                        // number travel with the track data.
                        EC2TokenResponse response = client?.tokenizeEncrypted(mobileKey, clientId, terminalSerialNumber, usatTransactionId, ReaderType, cardData.Track2.Length, cardData.Track2, cardData.KeySerialNumber, transaction.StoredValueInfo.Attributes["billingPostalCode"], String.Empty, String.Empty);

                        transaction.TransactionResult += response.ToXml();

                        // Only RES_APPROVED is success. Both failure branches set FAILURE and
                        // differ only in the log text, with return code 8 getting an extra hint.
                        if (response.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                        {
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                            if(response.returnCode == 8)
                            {
                                logger.Error($"USAT Tokenize: {usatTransactionId} {response.returnCode} {response.returnMessage} Failed - Most likely your ECOMMERCE Terminal doesn't have the tokenize profile template added - Contact USAT for resolution");
                            }
                            else
                            {
                                logger.Error($"USAT Tokenize: {usatTransactionId} {response.returnCode} {response.returnMessage} Failed");
                            }
                        }
                        else
                        {
                            logger.Info($"USAT Tokenize: {usatTransactionId} {response.returnCode} {response.returnMessage} Success");
                            USATCardToken tranToken = new USATCardToken()
                            {
                                Token = response.tokenHex,
                                CardId = response.cardId.ToString()
                            };

                            // The token is kept as XML with CardId and Token. Token sales and
                            // account lookups later parse it back with ToUSATCardToken.
                            transaction.Token = tranToken.ToXml();
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        }

                        creditHandlerService.SaveToDB(transaction);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception here sets FAILURE and saves, unlike GetAccountInfo, CreditSale and
                // Reload.
                logger.Error(e, "USAT an unhandled exception has occurred while trying to RegisterToken on Transaction:" + transaction.TransactionId);
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Removes a stored token on the e-commerce terminal. A missing StoredValueInfo or an
        /// unparsed token returns with no status change and no save.
        /// </summary>
        private void UnregisterToken(TransactionData transaction)
        {
            try
            {
                var client = GetClient(USATTerminalType.ECOMMERCE);

                string mobileKey = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                string clientId = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                string terminalSerialNumber = configurationService.GetValue(Service.Configuration.Enums.SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);

                if (transaction.StoredValueInfo != null)
                {
                    // The token is parsed only after StoredValueInfo is known to be present.
                    USATCardToken cardToken = transaction.Token.ToUSATCardToken();

                    if (cardToken != null)
                    {
                        long usatTransactionId = transaction.GetUSATTransactionID();

                        transaction.TransactionRequest = String.Format("EPortConnectService.EC2Response response = client?.untokenize(Username, Password, " + terminalSerialNumber + 
                                                                    ", " + cardToken.CardId + ", Token, string.Empty)");

                        // CardId is parsed with Int32.Parse, and a non-numeric value throws into
                        // the catch, which marks the transaction failed.
                        EC2Response response = client?.untokenize(mobileKey, clientId, terminalSerialNumber, Int32.Parse(cardToken.CardId), cardToken.Token, String.Empty);

                        transaction.TransactionResult += response.ToXml();

                        // Both RES_APPROVED and RES_DECLINED are treated as success. Every other
                        // code fails.
                        if (!(new List<int>() { (int)USATReturnCodeType.RES_APPROVED, (int)USATReturnCodeType.RES_DECLINED }.Contains(response.returnCode)))
                        {
                            logger.Error($"USAT Tokenize: {usatTransactionId} {response.returnCode} {response.returnMessage} Failed");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        }
                        else
                        {
                            logger.Info($"USAT Tokenize: {usatTransactionId} {response.returnCode} {response.returnMessage} Success");
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        }

                        creditHandlerService.SaveToDB(transaction);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "USAT an unhandled exception has occurred while trying to GetCardInfo on Transaction:" + transaction.TransactionId);
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Marks a swipe STORED_VALUE or CREDIT by comparing six characters of its masked track 2
        /// against a fixed list. An empty masked track leaves CardType unchanged, and exceptions
        /// are only logged.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            // The list is rebuilt on every call. The comparison is exact string equality, so the
            // entry with asterisks matches only when the masked track has literal asterisks in
            // those positions.
            List<string> storedValueBIN = new List<string>
            {
                "639621",
                "639600",
                "6396**",
            };

            try
            {
                if (!string.IsNullOrEmpty(cardData.Track2Masked))
                {
                    // The first character is skipped and the next six are compared. For example,
                    // ";6396211234…" yields "639621", which is in the list, so the swipe becomes
                    // STORED_VALUE. A one-character track yields an empty string and becomes
                    // CREDIT.
                    if (storedValueBIN.Contains(new string(cardData.Track2Masked.Substring(1).Take(6).ToArray())))
                    {
                        cardData.CardType = CardType.STORED_VALUE;
                    }
                    else
                    {
                        cardData.CardType = CardType.CREDIT;
                    }
                }
                else
                {
                    // CardType is not touched here, so the swipe keeps whatever type it already
                    // had.
                    logger.Error("USAT Attempt to get Card Type failed for Card Swipe - No valid payment information entered");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while deterimining Card Type");
            }
        }

        /// <summary>
        /// Barcode payments are not recognised: this always returns false, whatever barcode is
        /// passed.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            return false;
        }

        public bool HasBarcodePayment()
        {
            return false;
        }

        public bool HasPromotionCodes()
        {
            return false;
        }

        /// <summary>
        /// The capability answers below are constants, so callers get the same feature set on every
        /// call: fingerprint, NFC and account management are reported as supported, and offline
        /// credit and device-driven flows are not.
        /// </summary>
        public bool HasFingerprint()
        {
            return true;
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
