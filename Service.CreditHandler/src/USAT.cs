/*
 * Connects the credit handler's card and stored-value flows to a remote SOAP service over two
 * channels. The card swipe/proximity channel sends a terminal serial that carries a
 * reader-specific prefix. The e-commerce channel is used with saved card tokens.
 * ProcessTransaction is the entry point: it records a new attempt and dispatches on
 * TransactionType to sale, account lookup, reload, or token register and unregister. Those methods
 * build a client with GetClient, read credentials and serial from configuration, append the
 * response XML to TransactionResult and save the outcome through the credit handler service. A
 * long-running task started by the constructor checks in both channels once a day, keeping the
 * stored reader serial in step with the attached reader and saving any new password the service
 * hands back.
 */
using NLog;
using DataModel;
using Service.CreditHandler.EPortConnect;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Service.CreditHandler
{
    /// <summary>
    /// Outcomes are reported by setting transaction.Status and calling SaveToDB, not by return
    /// values or thrown exceptions. The catch blocks of GetAccountInfo, CreditSale and Reload only
    /// log, so a failure there leaves Status as it was and saves nothing. RegisterToken,
    /// UnregisterToken and BatchTransactions instead mark FAILURE and save. ProcessTransaction has
    /// no catch of its own.
    /// </summary>
    public class USAT : ICreditHandlerClient
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private IConfigurationService configurationService;
        /// <summary>
        /// Shared by the constructor's background task and ProcessUpdates: its token gates the
        /// update loop and its wait handle provides the interruptible one-second and one-day
        /// sleeps.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// The update loop runs on the default thread-pool scheduler, but with LongRunning set, so
        /// the blocking waits inside it do not hold up a pooled worker.
        /// </summary>
        private static TaskScheduler scheduler = TaskScheduler.Default;
        /// <summary>
        /// One-letter entry type codes sent as the entryType argument. Swipe or contactless is
        /// picked per card from CardData.Contactless, and token is used whenever the e-commerce
        /// channel charges or looks up a saved token.
        /// </summary>
        private const string ENTRY_TYPE_SWIPE = @"S";
        private const string ENTRY_TYPE_CONTACTLESS = @"C";
        private const string ENTRY_TYPE_TOKEN = @"K";
        private const string ENTRY_TYPE_MANUAL = @"N";
        /// <summary>
        /// Sent as tranType in both charge calls and as tranResult in the batch call.
        /// TRAN_RESULT_CANCELLED is not passed anywhere in this class.
        /// </summary>
        private const string TRAN_RESULT_SUCCESS = @"S";
        private const string TRAN_RESULT_CANCELLED = @"C";
        /// <summary>
        /// Prepended to the configured card swipe serial number before every card swipe/proximity
        /// call. For example, a Magtek reader with stored serial "12345" is sent as "K3MT12345".
        /// GettingSerialNumber selects the Ingenico or Magtek prefix.
        /// </summary>
        private const string MAGTEK_SERIAL_NUMBER_PREFIX = @"K3MT";
        private const string IDTECH_SERIAL_NUMBER_PREFIX = @"K3IDT";
        private const string INGENICO_SERIAL_NUMBER_PREFIX = @"K3IG";
        /// <summary>
        /// One of these two attribute strings is sent as tranResult on chargeEncrypted and
        /// chargePlain, chosen from transaction.Offline.
        /// </summary>
        private const string TRAN_ATTR_OFFLINE_FALSE = @"offline=false";
        private const string TRAN_ATTR_OFFLINE_TRUE = @"offline=true";

        /// <summary>
        /// Starts empty, so if the reader's manufacturer is neither Ingenico nor Magtek, the card
        /// swipe serial is sent without any prefix.
        /// </summary>
        private string serialNumberPrefix = string.Empty;
        /// <summary>
        /// The serial read from the attached reader by GettingSerialNumber. ProcessUpdates compares
        /// it with the configured serial and saves it when they differ, and it stays null for an
        /// unrecognised manufacturer.
        /// </summary>
        private string serialNumber;
        /// <summary>
        /// Holds a CardReaderType value as an int. It is passed as readerType to the encrypted
        /// calls, and cast back to CardReaderType to put its name into the recorded request text.
        /// It stays 0 if GettingSerialNumber matched no manufacturer.
        /// </summary>
        int ReaderType;
        private IMagneticStripeReader msr;
        private ICreditHandlerService creditHandlerService;
        /// <summary>
        /// Read once from configuration at construction. Changes to the setting after that are not
        /// picked up by this instance.
        /// </summary>
        public string StoredValueName { get; private set; }

        /// <summary>
        /// Stores the collaborators, detects the reader, and then starts the background update
        /// loop. Construction therefore returns before the first check-in, which happens about one
        /// second later on another thread.
        /// </summary>
        public USAT(IMagneticStripeReader msr, ICreditHandlerService creditHandlerService, IConfigurationService configurationService)
        {
            this.msr = msr;
            this.creditHandlerService = creditHandlerService;
            this.configurationService = configurationService;

            serialNumberPrefix = string.Empty;

            // Must run before the startup log and before the update task starts, so the prefix and
            // reader type are set when they are first read. The log line itself calls
            // msr.GetSerialNumber() directly rather than using the serialNumber field.
            GettingSerialNumber();

            logger.Info("CreditHandlerClient USAT starting up Setting Up " + serialNumberPrefix + msr.GetSerialNumber());
            StoredValueName = configurationService.GetValue(Configuration.Enums.SettingNames.CREDITHANDLER_USAT_STOREDVALUENAME);

            // The task is tied to cts.Token, so a token already cancelled when StartNew runs would
            // keep ProcessUpdates from starting at all.
            Task.Factory.StartNew(() => ProcessUpdates(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
        }

        /// <summary>
        /// Picks the serial-number source, prefix and reader type from the manufacturer string.
        /// Ingenico uses the manufacturer serial and Magtek uses the plain serial. It is called by
        /// the constructor and again on every pass of ProcessUpdates, so all three fields can
        /// change while transactions are reading them.
        /// </summary>
        private void GettingSerialNumber()
        {
            switch (msr.GetManufacturer())
            {
                case "Ingenico":
                    {
                        serialNumber = msr.GetMfgSerialNumber();
                        serialNumberPrefix = INGENICO_SERIAL_NUMBER_PREFIX;
                        ReaderType = (int)CardReaderType.CARD_READER_INGENICO_TELIUM;
                        break;
                    }

                case "Magtek":
                    {
                        serialNumber = msr.GetSerialNumber();
                        serialNumberPrefix = MAGTEK_SERIAL_NUMBER_PREFIX;
                        ReaderType = (int)CardReaderType.CARD_READER_MAGTEK_MAGNESAFE;
                        break;
                    }
                // Any other manufacturer string leaves all three fields as they were. At startup
                // that means an empty prefix, a null serial and reader type 0, and later it keeps
                // whatever an earlier match set.
                default: break;
            }
        }

        /// <summary>
        /// Builds a fresh SOAP 1.2 client over HTTPS with MTOM encoding for each call. The
        /// endpoint, user name, password and client certificate are read from the settings of the
        /// chosen terminal type. Returns null for an unknown terminal type or when any step throws,
        /// for example a missing URI or a certificate that cannot be built. Callers then reach a
        /// null response and fail in their own catch.
        /// </summary>
        public ec2PortTypeClient GetClient(USATTerminalType terminalType)
        {
            ec2PortTypeClient ec2 = null;
            try
            {
                var transport = new HttpsTransportBindingElement();
                // Both size limits are raised to Int32.MaxValue so large responses are not
                // rejected by WCF's smaller default quota.
                transport.MaxBufferSize = Int32.MaxValue;
                transport.MaxReceivedMessageSize = Int32.MaxValue;
                var messageElement = new MtomMessageEncodingBindingElement() { MessageVersion = MessageVersion.Soap12 };
                var binding = new CustomBinding(messageElement, transport);
                // This sets a process-wide static, so every GetClient call forces TLS 1.2 for all
                // ServicePointManager connections in the process, not just this client.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                switch (terminalType)
                {
                    case USATTerminalType.CARDSWIPE_PROXIMITY:
                        // Handle MORE - Card Swipe / Proximity channel
                        var uri_cs2 = new EndpointAddress(configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_URI));
                        ec2 = new ec2PortTypeClient(binding, uri_cs2);
                        ec2.ClientCredentials.UserName.UserName = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                        ec2.ClientCredentials.UserName.Password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                        // The certificate is built from the UTF-8 bytes of the configured token
                        // setting, so that setting must hold text that X509Certificate2 can parse
                        // as a certificate. Otherwise the constructor throws and GetClient returns
                        // null.
                        ec2.ClientCredentials.ClientCertificate.Certificate = new X509Certificate2(Encoding.UTF8.GetBytes(configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_TOKEN)));
                        break;
                    case USATTerminalType.ECOMMERCE:
                        // Handle E-Commerce channel
                        var uri_ecomm = new EndpointAddress(configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_URI));
                        ec2 = new ec2PortTypeClient(binding, uri_ecomm);
                        ec2.ClientCredentials.UserName.UserName = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                        ec2.ClientCredentials.UserName.Password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                        ec2.ClientCredentials.ClientCertificate.Certificate = new X509Certificate2(Encoding.UTF8.GetBytes(configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_TOKEN)));
                        break;
                    default:
                        logger.Error($"Unknown USAT terminal type");
                        break;
                }
            }
            catch (Exception ex) { logger.Error(ex, $"An unhandled exception has occurred while Creating USAT client"); }
            // Still null if the switch hit the default case or an exception was caught after the
            // binding was built.
            return ec2;
        }

        /// <summary>
        /// Background check-in loop. After a one-second start delay, each pass refreshes the reader
        /// serial, calls processUpdates on the card swipe channel and then on the e-commerce
        /// channel, and then sleeps for one day (TimeSpan(1,0,0,0)). The two channels sit in
        /// separate try blocks, so a failure on the first does not skip the second. Cancelling cts
        /// ends the current sleep early and exits the loop before the next pass.
        /// </summary>
        public void ProcessUpdates()
        {
            // The first pass waits one second, or less if the token is cancelled, before
            // contacting the service.
            cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 0, 1));
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Handle MORE - Card Swipe / Proximity channel
                    GettingSerialNumber();

                    // The configured serial is replaced by the reader's serial whenever the reader
                    // reports a non-empty one that differs. A swapped reader is therefore used
                    // from this pass onward, and the check-in below uses the new value immediately
                    // through ssn.
                    var ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);
                    if(!String.IsNullOrEmpty(serialNumber) && ssn != serialNumber)
                    {
                        logger.Warn($"USAT CARDSWIPE_PROXIMITY S/N changed {ssn}->{serialNumber}");
                        ssn = serialNumber;
                        configurationService.SaveToDB(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER, serialNumber, true);
                    }

                    // Handle MORE - Card Swipe / Proximity channel
                    var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                    var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);

                    // Skips the check-in and logs an error when user name, password or serial is
                    // missing. No client is built in that case.
                    if (!string.IsNullOrEmpty(t_username) && !string.IsNullOrEmpty(t_password) && !string.IsNullOrEmpty(ssn))
                    {
                        // The card swipe serial goes out with the reader prefix, while the
                        // e-commerce check-in below uses the configured serial as it is. GetClient
                        // is used without a null check here, so a null client throws into this
                        // block's catch.
                        var response = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY).processUpdates(
                            username: t_username,
                            password: t_password,
                            serialNumber: serialNumberPrefix + ssn,
                            tranId: 0,                                          // Tag 31
                            tranType: 2,                                        // Tag 5A
                            cardData: string.Empty,                             // Tag B1
                            attributes: string.Empty,                           // Tag 7D
                            tranResult: string.Empty);                          // Tag 7E
                        // Any code other than RES_OK_NO_UPDATE, including one that carries
                        // updates, goes through OnAuthorizationFailure. The string that call
                        // returns is what gets logged.
                        if (response.returnCode != (int)USATReturnCodeType.RES_OK_NO_UPDATE)
                            logger.Error(creditHandlerService.OnAuthorizationFailure($"Process Updates: Failure return code = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}"));
                        else
                            logger.Info($"Process Updates: return code = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                        // A new password from the service replaces the configured one. Every later
                        // GetClient call for this channel reads the updated setting, because
                        // credentials are fetched from configuration on each use.
                        if (!String.IsNullOrEmpty(response.newPassword))
                        {
                            logger.Info($"USAT ProcessUpdates New Username/Password Detected on CARDSWIPE_PROXIMITY:{ssn} - updating config");
                            // Save new Updated Password
                            if (!String.IsNullOrEmpty(response.newPassword)) { configurationService.SaveToDB(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD, response.newPassword, true); }
                        }
                    }
                    else { logger.Error("Missing required fields in USAT CARDSWIPE_PROXIMITY for ProcessUpdates"); }
                }
                catch (Exception ex) { logger.Error(ex, "An unhandled exception occurred in USAT CARDSWIPE_PROXIMITY ProcessUpdates"); }


                try
                {
                    // Handle E-Commerce channel
                    var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                    var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                    // The e-commerce serial comes only from configuration and is never synced with
                    // the attached reader.
                    var ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);

                    if (!string.IsNullOrEmpty(t_username) && !string.IsNullOrEmpty(t_password) && !string.IsNullOrEmpty(ssn))
                    {
                        // Checkin
                        var response = GetClient(USATTerminalType.ECOMMERCE).processUpdates(
                            username: t_username,
                            password: t_password,
                            serialNumber: ssn,
                            tranId: 0,                                          // Tag 31
                            tranType: 2,                                        // Tag 5A
                            cardData: string.Empty,                             // Tag B1
                            attributes: string.Empty,                           // Tag 7D
                            tranResult: string.Empty);                          // Tag 7E
                        if (response.returnCode != (int)USATReturnCodeType.RES_OK_NO_UPDATE)
                            logger.Error(creditHandlerService.OnAuthorizationFailure($"Process Updates: Failure return code = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}"));
                        else
                            logger.Info($"Process Updates: return code = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                        if (!String.IsNullOrEmpty(response.newPassword))
                        {
                            logger.Info($"USAT ProcessUpdates New Username/Password Detected on ECOMMERCE:{ssn} - updating config");
                            // Save new Updated Password
                            if (!String.IsNullOrEmpty(response.newPassword)) { configurationService.SaveToDB(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD, response.newPassword, true); }
                        }
                    }
                    else { logger.Error("Missing required fields in USAT ECOMMERCE for ProcessUpdates"); }
                }
                catch (Exception ex) { logger.Error(ex, "An unhandled exception occurred in USAT ECOMMERCE ProcessUpdates"); }

                // Every 24 hours
                cts.Token.WaitHandle.WaitOne(new TimeSpan(1, 0, 0, 0));
            }
        }

        /// <summary>
        /// Looks up a stored-value account's id, balance and attributes. A card swipe is read
        /// through the card swipe channel with encrypted track data, and a saved token through the
        /// e-commerce channel as plain text. Every case sets Status and calls SaveToDB. An
        /// exception is only logged, leaving Status unchanged and nothing saved.
        /// </summary>
        public void GetAccountInfo(TransactionData transaction)
        {
            try
            {
                logger.Info($"USAT GetAccountInfo: Transaction: {transaction.TransactionId} Attempt: {transaction.NumberOfAttempts}");
                switch (transaction.TransactionMethod)
                {
                    case TransactionMethod.CardSwipe:
                        {
                            // There can only be one swipe per EMVSale
                            var cardData = transaction.CardSwipes.Where(cd => cd.CardType == CardType.StoredValueCard).FirstOrDefault();

                            // Only swipes already classified as StoredValueCard, for example by
                            // GetCardDataType, are considered. Credit-card swipes alone lead to
                            // the failure branch below.
                            if (cardData != null)
                            {
                                var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);

                                var ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);
                                var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                                var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                                // The serial is read from configuration on each call and prefixed
                                // with the current reader prefix. With prefix "K3IG" and setting
                                // "777" the terminal is "K3IG777".
                                var t_ssn = serialNumberPrefix + ssn;

                                // The recorded request text holds the serial, reader type name and
                                // track length. The track data, key serial number and result
                                // constant appear in it only as literal source text, not as their
                                // values.
                                transaction.TransactionRequest = string.Format($"EPortConnectService.getCardInfoEncrypted(Username, Password, {t_ssn}, {((CardReaderType)this.ReaderType).ToString()}, {cardData?.Track2.Length ?? 0}, storedValueCard?.Track2, storedValueCard?.KeySerialNumber, TRAN_RESULT_SUCCESS, string.Empty);");
                                var response = client?.getCardInfoEncrypted(
                                    username: t_username,
                                    password: t_password,
                                    serialNumber: t_ssn,
                                    readerType: this.ReaderType,         // Tag DFDF 3C
                                    trackLen: cardData?.Track2.Length ?? 0,  // Tag DFDF 3D
                                    trackData: cardData?.Track2,        // Tag DFDF 3E
                                    keySerialNumber: cardData?.KeySerialNumber,  // Tag DFDF 3F
                                    entryType: ENTRY_TYPE_SWIPE,                  // Tag 5C
                                    tranResult: string.Empty);                    // Tag 7E

                                // Response XML is appended rather than assigned, so repeated
                                // attempts on the same transaction accumulate their responses in
                                // TransactionResult.
                                transaction.TransactionResult += response.ToXml();
                                if (response.returnCode != (int)USATReturnCodeType.RES_OK)
                                {
                                    // Only the pair RES_FAILED plus the exact message
                                    // "Authentication failure" goes through
                                    // OnAuthorizationFailure. Any other non-OK code is just
                                    // logged, and both paths end in FAILURE.
                                    if (response.returnCode == (int)USATReturnCodeType.RES_FAILED && response.returnMessage == "Authentication failure")
                                    {
                                        logger.Error(creditHandlerService.OnAuthorizationFailure($"GetAccountInfo getCardInfoEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                    }
                                    else
                                        logger.Error($"GetAccountInfo getCardInfoEncrypted: ReturnCode Failure = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                }
                                else
                                {
                                    logger.Info($"GetAccountInfo getCardInfoEncrypted: ReturnCode Success = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                                    // The account id is the service's card id and the balance is
                                    // balanceAmount passed through ToCurrency. The attributes are
                                    // parsed from the response attribute string.
                                    var storedValueInfo = new AccountInfo()
                                    {
                                        AccountId = response.cardId.ToString(),
                                        Balance = response.balanceAmount.ToCurrency(),
                                        Attributes = response.attributes.USATAttributesToDictionary()
                                    };
                                    // consumerId is stored among the attributes because Reload
                                    // later requires it there, together with AccountId, to
                                    // replenish the card.
                                    storedValueInfo.Attributes.Add("consumerId", response.consumerId.ToString());
                                    transaction.StoredValueInfo = storedValueInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                }
                            }
                            else
                            {
                                logger.Error("USAT GetCardInfo was passed an null card swipe");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            }

                            // Saved on every outcome of this case, including the missing-swipe
                            // failure.
                            creditHandlerService.SaveToDB(transaction);
                            break;
                        }

                    case TransactionMethod.Register:
                        {
                            if (transaction.Token != null)
                            {
                                // The saved token is the XML that RegisterToken writes on success,
                                // read back into its card id and token fields.
                                var token = transaction.Token.ToUSATCardToken();

                                // Card id and token are joined with a pipe and sent as trackData.
                                // Card id "42" and token "ABCD" become "42|ABCD".
                                var t_token = token.CardId + "|" + token.Token;

                                var client = GetClient(USATTerminalType.ECOMMERCE);

                                var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                                var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                                var t_ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);

                                // Only TokenIdentity is written into the request text, not the
                                // token value itself.
                                transaction.TransactionRequest = string.Format($"EPortConnectService.getCardInfoPlain(Username, Password, {t_ssn}, " + "ID# " + transaction.TokenIdentity + ", ENTRY_TYPE_TOKEN, string.Empty");
                                var response = client?.getCardInfoPlain(
                                    username: t_username,
                                    password: t_password,
                                    serialNumber: t_ssn,
                                    trackData: t_token,         // Tag B2
                                    entryType: ENTRY_TYPE_TOKEN,        // Tag 5C
                                    tranResult: string.Empty);          // Tag 7E
                                transaction.TransactionResult += response.ToXml();
                                if (response.returnCode != (int)USATReturnCodeType.RES_OK)
                                {
                                    if (response.returnCode == (int)USATReturnCodeType.RES_FAILED && response.returnMessage == "Authentication failure")
                                    {
                                        logger.Error(creditHandlerService.OnAuthorizationFailure($"GetAccountInfo getCardInfoPlain: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                    }
                                    else
                                        logger.Error($"GetAccountInfo getCardInfoPlain: ReturnCode Failure = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                }
                                else
                                {
                                    logger.Info($"GetAccountInfo getCardInfoPlain: ReturnCode Success = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                                    var storedValueInfo = new AccountInfo()
                                    {
                                        AccountId = response.cardId.ToString(),
                                        Balance = response.balanceAmount.ToCurrency(),
                                        Attributes = response.attributes.USATAttributesToDictionary()
                                    };
                                    storedValueInfo.Attributes.Add("consumerId", response.consumerId.ToString());
                                    transaction.StoredValueInfo = storedValueInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                }
                            }
                            else
                            {
                                logger.Error("USAT GetCardInfo was passed an null transaction Token (ID:" + transaction.TokenIdentity + ")");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            }

                            creditHandlerService.SaveToDB(transaction);
                            break;
                        }

                    default:
                        {
                            // Any method other than CardSwipe and Register fails without calling
                            // the service.
                            logger.Error($"USAT GetAccountInfo was passed an invalid TransactionMethod ({transaction.TransactionMethod})");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            creditHandlerService.SaveToDB(transaction);
                            break;
                        }
                }
            }
            catch (Exception ex) { logger.Error(ex, "USAT an unhandled exception has occurred while trying to GetCardInfo on Transaction:" + transaction.TransactionId); }
        }

        /// <summary>
        /// Charges the grand total against a stored-value card. A card swipe goes through
        /// chargeEncrypted on the card swipe channel, and a token through chargePlain on the
        /// e-commerce channel. An approved charge saves sales rows and then the transaction. A
        /// refused charge with actionCode 1 and a non-zero newTranId is retried by calling this
        /// method again with the new id. Other refusals mark FAILURE and save.
        /// </summary>
        public void CreditSale(TransactionData transaction)
        {
            try
            {
                // Computed once per call from the transaction. A retry re-enters CreditSale, so it
                // recomputes this value after TransactionId has been replaced.
                var t_tranid = transaction.GetUSATTransactionID();

                logger.Info($"USAT CreditSale: Transaction: {transaction.TransactionId} {transaction.TransactionMethod.ToString()} Attempt: {transaction.NumberOfAttempts}");

                switch (transaction.TransactionMethod)
                 {
                    case TransactionMethod.CardSwipe:
                        {
                            var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);

                            var ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);
                            var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                            var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                            var t_ssn = serialNumberPrefix + ssn;

                            // Converted with ToIntegerCurrency before sending, and the same
                            // integer is written into the request text.
                            var t_total = transaction.GetGrandTotal().ToIntegerCurrency();

                            // Takes the first swipe of any card type, unlike GetAccountInfo and
                            // Reload, which filter by CardType. With no swipes at all, the
                            // transaction fails below.
                            CardData cardData = transaction.CardSwipes.FirstOrDefault();
                            if (cardData != null)
                            {
                                // nameof gives the constant's identifier, such as
                                // "ENTRY_TYPE_SWIPE", not its value "S". These two strings feed
                                // only the recorded request text, while the service call below
                                // passes the constant values themselves.
                                var t_entryType = cardData.Contactless  ? nameof(ENTRY_TYPE_CONTACTLESS) : nameof(ENTRY_TYPE_SWIPE);
                                var t_offline = transaction.Offline ? nameof(TRAN_ATTR_OFFLINE_TRUE) : nameof(TRAN_ATTR_OFFLINE_FALSE);

                                transaction.TransactionRequest = string.Format($"EPortConnectService.chargeEncryptedRequest({t_username}, password, {t_ssn}, {t_tranid}, {t_total}, {((CardReaderType)this.ReaderType).ToString()}, {cardData.Track2.Length}, cardData.Track2, cardData.KeySerialNumber, {t_entryType}, TRAN_RESULT_SUCCESS, string.Empty, {t_offline});");
                                // The offline attribute string is passed as tranResult and the
                                // success constant as tranType. A null client yields a null
                                // response, and the field reads that follow throw into the
                                // method's catch.
                                var response = client?.chargeEncrypted(
                                    username: t_username,
                                    password: t_password,
                                    serialNumber: t_ssn,
                                    tranId: t_tranid,                               // Tag 31
                                    price: t_total,                                 // Tag 51
                                    readerType: this.ReaderType,                     // Tag DFDF 3C
                                    trackLen: cardData.Track2.Length,               // Tag DFDF 3D
                                    trackData: cardData.Track2,                  // Tag DFDF 3E
                                    keySerialNumber: cardData.KeySerialNumber,   // Tag DFDF 3F
                                    entryType: cardData.Contactless ? ENTRY_TYPE_CONTACTLESS : ENTRY_TYPE_SWIPE,  // Tag 5C
                                    tranType: TRAN_RESULT_SUCCESS,                  // Tag 5A
                                    attributes: string.Empty,                               // Tag 7D
                                    tranResult: transaction.Offline ? TRAN_ATTR_OFFLINE_TRUE : TRAN_ATTR_OFFLINE_FALSE); // Tag 7E

                                transaction.TransactionResult += response.ToXml();
                                // Success here means RES_APPROVED. GetAccountInfo tests RES_OK
                                // instead, and BatchTransactions also tests RES_OK.
                                if (response.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                                {
                                    // The server can ask for a new transaction id. The transaction
                                    // is retried with it, and only the nested call sets Status and
                                    // saves. Each retry appends another response to
                                    // TransactionResult, and retries continue for as long as
                                    // responses keep asking for a new id.
                                    if (response.actionCode == 1 && response.newTranId != 0)
                                    {
                                        logger.Info($"USAT actionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response.newTranId}");
                                        transaction.TransactionId = response.newTranId.ToString();
                                        CreditSale(transaction);
                                    }
                                    else if (response.returnCode == (int)USATReturnCodeType.RES_FAILED && response.returnMessage == "Authentication failure")
                                    {
                                        // Need to handle authentication failures so we can alert system admin even though transaction will be terminated
                                        // This could potentially lose money, so we need to stop all processing and notify someone that a transaction is being lost
                                        // These failures come back as a return code of 0 + return message of Authentication failure
                                        logger.Error(creditHandlerService.OnAuthorizationFailure($"CreditSale chargeEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                    else
                                    {
                                        logger.Error($"CreditSale chargeEncrypted: ReturnCode Failure {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}");
                                        transaction.StoredValueInfo = new AccountInfo()
                                        {
                                            AccountId = response.cardId.ToString()
                                        };
                                        // The insufficient-funds flag is found by searching the
                                        // whole accumulated TransactionResult for the service's
                                        // replenish message. A message from an earlier attempt on
                                        // the same transaction also sets it.
                                        if (transaction.TransactionResult.Contains("Please replenish your MORE card"))
                                        {
                                            transaction.InsufficientFunds = true;
                                        }
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                }
                                else
                                {
                                    logger.Info($"CreditSale chargeEncrypted: ReturnCode Success = {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");

                                    var info = new AccountInfo()
                                    {
                                        AccountId = response.cardId.ToString(),
                                        Attributes = response.attributes.USATAttributesToDictionary()
                                    };

                                    // The post-sale balance is set only when the response
                                    // attributes contain adjustedBalanceAmount. The value is
                                    // parsed with long.Parse, so non-numeric text throws into the
                                    // catch after the charge has already been approved.
                                    var tmp_balance = "0";
                                    if (info.Attributes.TryGetValue("adjustedBalanceAmount", out tmp_balance))
                                    {
                                        info.Balance = long.Parse(tmp_balance).ToCurrency();
                                    }
                                    transaction.StoredValueInfo = info;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                                    // Save Results
                                    creditHandlerService.SaveSalesToDB(transaction);
                                    // Sales rows are saved before the transaction record, and only
                                    // on approval.
                                    creditHandlerService.SaveToDB(transaction);
                                }
                            }
                            else
                            {
                                logger.Error("USAT CreditSale: Missing CardData - Failed");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                            break;
                        }

                    case TransactionMethod.Register:
                        {
                            // Client and credentials are fetched before the token check, so a
                            // missing token still costs a GetClient call.
                            var client = GetClient(USATTerminalType.ECOMMERCE);

                            var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                            var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                            var t_ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);

                            var t_sale = transaction.GetGrandTotal().ToIntegerCurrency();

                            if (transaction.Token != null)
                            {
                                var token = transaction.Token.ToUSATCardToken();
                                var t_token = token.CardId + "|" + token.Token;
                                // Here the offline attribute holds the constant's value directly,
                                // not its name as in the card swipe branch.
                                var t_offline = transaction.Offline ? TRAN_ATTR_OFFLINE_TRUE : TRAN_ATTR_OFFLINE_FALSE;

                                // The amount in the request text is converted back with ToCurrency
                                // and formatted with the "c" currency format of the current
                                // culture. The token is identified only by TokenIdentity.
                                transaction.TransactionRequest = string.Format($"EPortConnectService.chargePlain(Username, Password, {t_ssn}, {t_tranid}, {(t_sale.ToCurrency()).ToString("c")}, ID# {transaction.TokenIdentity}, ENTRY_TYPE_TOKEN, TRAN_RESULT_SUCCESS, string.Empty, {t_offline});");
                                var response = client?.chargePlain(
                                    username: t_username,
                                    password: t_password,
                                    serialNumber: t_ssn,
                                    tranId: t_tranid,                                       // Tag 31
                                    price: t_sale,                                          // Tag 51
                                    trackData: t_token,                                  // Tag B2
                                    entryType: ENTRY_TYPE_TOKEN,                    // Tag 5C
                                    tranType: TRAN_RESULT_SUCCESS,          // Tag 5A
                                    attributes: string.Empty,                       // Tag 7D
                                    tranResult: t_offline);                     // Tag 7E
                                transaction.TransactionResult += response.ToXml();
                                // Same decision tree as the card swipe branch. The log texts below
                                // still name chargeEncrypted even though this branch calls
                                // chargePlain.
                                if (response.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                                {
                                    if (response.actionCode == 1 && response.newTranId != 0)
                                    {
                                        logger.Info($"USAT actionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response.newTranId}");
                                        transaction.TransactionId = response.newTranId.ToString();
                                        CreditSale(transaction);
                                    }
                                    else if (response.returnCode == (int)USATReturnCodeType.RES_FAILED && response.returnMessage == "Authentication failure")
                                    {
                                        // Need to handle authentication failures so we can alert system admin even though transaction will be terminated
                                        // This could potentially lose money, so we need to stop all processing and notify someone that a transaction is being lost
                                        // These failures come back as a return code of 0 + return message of Authentication failure
                                        logger.Error(creditHandlerService.OnAuthorizationFailure($"CreditSale chargeEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                    else
                                    {
                                        logger.Error($"CreditSale chargeEncrypted: ReturnCode Failure {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}");
                                        transaction.StoredValueInfo = new AccountInfo()
                                        {
                                            AccountId = response.cardId.ToString()
                                        };
                                        if (transaction.TransactionResult.Contains("Please replenish your MORE card"))
                                        {
                                            transaction.InsufficientFunds = true;
                                        }
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        creditHandlerService.SaveToDB(transaction);
                                    }
                                }
                                else
                                {
                                    // Approval is handled exactly as in the card swipe branch:
                                    // balance from adjustedBalanceAmount when present, then sales
                                    // rows, then the transaction record.
                                    logger.Info($"Authorize Purchase: return code = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                                    var info = new AccountInfo()
                                    {
                                        AccountId = response.cardId.ToString(),
                                        Attributes = response.attributes.USATAttributesToDictionary()
                                    };

                                    var tmp_balance = "0";
                                    if (info.Attributes.TryGetValue("adjustedBalanceAmount", out tmp_balance))
                                    {
                                        info.Balance = long.Parse(tmp_balance).ToCurrency();
                                    }
                                    transaction.StoredValueInfo = info;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                                    // Save Results
                                    creditHandlerService.SaveSalesToDB(transaction);
                                    creditHandlerService.SaveToDB(transaction);
                                }
                            }
                            else
                            {
                                logger.Error($"CreditSale Sale: Missing Token - Failure");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                            break;
                        }

                    default:
                        {
                            logger.Error($"CreditSale - Failure - Unknown TransactionMethod {transaction.TransactionMethod}");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            // Unknown methods fail without any service call.
                            creditHandlerService.SaveToDB(transaction);
                            break;
                        }
                }
            }
            catch (Exception ex) { logger.Error(ex, "USAT an unhandled exception has occurred while trying to ChargeEncrypted on Transaction:" + transaction.TransactionId); }
        }

        /// <summary>
        /// Adds ReloadAmount to a stored-value card through the card swipe channel. Both paths need
        /// StoredValueInfo to be present. A credit-card swipe path and a cash path share the
        /// client, credentials and prefixed serial fetched before the switch. As in CreditSale, a
        /// new-transaction-id response restarts this method with the new id.
        /// </summary>
        public void Reload(TransactionData transaction)
        {
            try
            {
                // Recomputed on each recursive retry, after TransactionId has been replaced.
                var t_tranid = transaction.GetUSATTransactionID();

                logger.Info($"USAT Reload - Transaction: {transaction.TransactionId} {transaction.TransactionMethod.ToString()} Attempt: {transaction.NumberOfAttempts}");

                // Get default USAT Client
                var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);

                var ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);
                var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                // Computed before the switch, so the prefix in effect at entry is used even if the
                // background loop changes it mid-call.
                var t_ssn = serialNumberPrefix + ssn;

                switch (transaction.TransactionMethod)
                {
                    // A Register reload is treated the same as a card swipe: it still needs a
                    // credit-card swipe and is sent encrypted through the card swipe channel, not
                    // through the e-commerce token channel.
                    case TransactionMethod.CardSwipe:
                    case TransactionMethod.Register:
                        {
                            if (transaction.StoredValueInfo != null)
                            {
                                // The Sale is built before any validation, so failed attempts also
                                // carry it. It has a single line item priced at ReloadAmount with
                                // quantity 1, so GrandTotal equals that one price.
                                transaction.Sale = new Sale()
                                {
                                    TransactionDate = DateTime.Now,
                                    PaymentTypeId = PaymentTypes.CreditCard,
                                    GrandTotal = transaction.ReloadAmount,
                                    SaleItems = new List<SaleItem>() {
                                    new SaleItem()
                                    {
                                        Price = transaction.ReloadAmount,
                                        Quantity = 1,
                                        ProductName = "USAT - More Card Reload",
                                        ProductCode = "MoreCardReload"
                                    }
                                }
                                };

                                // The reload is funded by the first swipe classified as
                                // CreditCard, not by the stored-value card being reloaded.
                                CardData cardData = transaction.CardSwipes.Where(x => x.CardType == CardType.CreditCard).FirstOrDefault();
                                // consumerId must already be in the attributes, as GetAccountInfo
                                // stores it. Both it and AccountId are parsed with int.Parse in
                                // the call, so non-numeric or out-of-range text throws into the
                                // catch.
                                if (cardData != null && transaction.StoredValueInfo.Attributes.ContainsKey("consumerId"))
                                {
                                    // As in CreditSale, nameof puts the constant's name into the
                                    // request text, while the call sends the constant's value.
                                    var t_entryType = cardData.Contactless ? nameof(ENTRY_TYPE_CONTACTLESS) : nameof(ENTRY_TYPE_SWIPE);

                                    transaction.TransactionRequest = string.Format($"EPortConnectService.replenishEncrypted(Username, Password, {t_ssn}, {t_tranid}, {transaction.ReloadAmount.ToIntegerCurrency()}, {((CardReaderType)this.ReaderType).ToString()}, {cardData?.Track2.Length ?? 0}, cardData?.Track2, cardData?.KeySerialNumber, {t_entryType}, {transaction.StoredValueInfo.AccountId}, {transaction.StoredValueInfo.Attributes["consumerId"]}, string.Empty);");
                                    // Handles CreditCard only
                                    var response = client?.replenishEncrypted(
                                        username: t_username,
                                        password: t_password,
                                        serialNumber: t_ssn,
                                        tranId: t_tranid,                               // Tag 31
                                        replenishAmount: transaction.ReloadAmount.ToIntegerCurrency(),  // Tag 35 in cents
                                        readerType: this.ReaderType,                     // Tag DFDF 3C
                                        trackLen: cardData?.Track2.Length ?? 0,         // Tag DFDF 3D
                                        trackData: cardData?.Track2,                 // Tag DFDF 3E
                                        keySerialNumber: cardData?.KeySerialNumber,  // Tag DFDF 3F
                                        entryType: cardData.Contactless ? ENTRY_TYPE_CONTACTLESS : ENTRY_TYPE_SWIPE,  // Tag 5C
                                        cardId: int.Parse(transaction.StoredValueInfo.AccountId),       // Tag 30
                                        consumerId: int.Parse(transaction.StoredValueInfo.Attributes["consumerId"]),    // Tag 37
                                        tranResult: string.Empty);                      // Tag 7E
                                    // Response XML is appended, so a retried reload keeps every
                                    // response in order.
                                    transaction.TransactionResult += response.ToXml();
                                    if (response.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                                    {
                                        // The nested Reload saves its own result, and control then
                                        // returns here and falls through to the SaveToDB below, so
                                        // the transaction is saved once more after the retry
                                        // finishes.
                                        if (response.actionCode == 1 && response.newTranId != 0)
                                        {
                                            logger.Info($"USAT Reload - ActionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response.newTranId}");
                                            transaction.TransactionId = response.newTranId.ToString();
                                            Reload(transaction);
                                        }
                                        else if (response.returnCode == (int)USATReturnCodeType.RES_FAILED && response.returnMessage == "Authentication failure")
                                        {
                                            // Need to handle authentication failures so we can alert system admin even though transaction will be terminated
                                            // This could potentially lose money, so we need to stop all processing and notify someone that a transaction is being lost
                                            // These failures come back as a return code of 0 + return message of Authentication failure
                                            logger.Error(creditHandlerService.OnAuthorizationFailure($"Reload replenishEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        }
                                        else
                                        {
                                            logger.Error($"Reload replenishEncrypted: ReturnCode Failure {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");
                                            // On a plain refusal the account id is overwritten
                                            // with the card id the service returned.
                                            transaction.StoredValueInfo.AccountId = response.cardId.ToString();
                                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        }
                                    }
                                    else
                                    {
                                        logger.Info($"Reload replenishEncrypted: ReturnCode Success {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");
                                        // The new balance comes from replenishBalanceAmount. Sales
                                        // rows are saved only on approval, while the transaction
                                        // itself is saved below on every outcome of the call.
                                        transaction.StoredValueInfo.Balance = response.replenishBalanceAmount.ToCurrency();
                                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                        creditHandlerService.SaveSalesToDB(transaction);
                                    }
                                    // Save Results
                                    creditHandlerService.SaveToDB(transaction);
                                }
                                else
                                {
                                    // Reached when there is no credit-card swipe or no consumerId
                                    // attribute. No service call is made.
                                    logger.Error("USAT CC Reload - Unable to determine stored value type");
                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    creditHandlerService.SaveToDB(transaction);
                                }
                            }
                            else
                            {
                                logger.Error($"USAT CC Reload - Missing Stored Value Info - Failed");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                            break;
                        }

                    // A cash reload needs the card id and consumer id but no funding card. If
                    // either is missing, it first tries to recover both by looking up the
                    // stored-value swipe, then sends replenishCash.
                    case TransactionMethod.Cash:
                        {
                            if (transaction.StoredValueInfo != null)
                            {
                                // Builds a second client for the same card swipe channel,
                                // replacing the one made before the switch.
                                client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);

                                // Attempt recovery of Stored Value Info - it's possible that we were unable to retreive it if boss was offline when CC was swiped
                                string t_consumerId = string.Empty;
                                // Because || short-circuits, an empty AccountId skips TryGetValue
                                // and t_consumerId stays empty. In that case both ids must come
                                // from the lookup below. When AccountId is present, TryGetValue
                                // fills t_consumerId whenever the key exists.
                                if (string.IsNullOrEmpty(transaction.StoredValueInfo.AccountId) ||
                                    !transaction.StoredValueInfo.Attributes.TryGetValue("consumerId", out t_consumerId))
                                {
                                    logger.Warn("USAT Reload Cash - missing required AccountId/ConsumerId - attempting to retreive via call to USAT");
                                    var cardData = transaction.CardSwipes.Where(cd => cd.CardType == CardType.StoredValueCard).FirstOrDefault();

                                    if (cardData != null)
                                    {
                                        // The lookup uses the first StoredValueCard swipe, with an
                                        // empty key serial number when the swipe has none.
                                        var response = client?.getCardInfoEncrypted(
                                            username: t_username,
                                            password: t_password,
                                            serialNumber: t_ssn,
                                            readerType: this.ReaderType,         // Tag DFDF 3C
                                            trackLen: cardData?.Track2.Length ?? 0,  // Tag DFDF 3D
                                            trackData: cardData?.Track2,        // Tag DFDF 3E
                                            keySerialNumber: cardData?.KeySerialNumber ?? string.Empty,  // Tag DFDF 3F
                                            entryType: ENTRY_TYPE_SWIPE,    // Tag 5C
                                            tranResult: string.Empty);      // Tag 7E
                                        // Only RES_OK fills the ids. Any other code leaves them
                                        // missing, and the check below then fails the reload
                                        // without logging the lookup's code.
                                        if (response.returnCode == (int)USATReturnCodeType.RES_OK)
                                        {
                                            transaction.StoredValueInfo.AccountId = response.cardId.ToString();
                                            transaction.StoredValueInfo.Attributes["consumerId"] = t_consumerId = response.consumerId.ToString();
                                        }
                                    }
                                    else
                                        logger.Error("USAT Reload Cash - failed retreiving required AccountId/ConsumerId");
                                }

                                // Both ids must now be non-empty. For example, AccountId "42" with
                                // consumerId "7" passes, while a failed lookup leaves the consumer
                                // id empty and falls through to FAILURE.
                                if (!string.IsNullOrEmpty(transaction.StoredValueInfo.AccountId) && !string.IsNullOrEmpty(t_consumerId))
                                {
                                    transaction.TransactionRequest = string.Format($"EPortConnectService.replenishCash(Username, Password, {t_ssn}, {t_tranid}, {transaction.ReloadAmount.ToIntegerCurrency()}, {transaction.StoredValueInfo.AccountId}, {t_consumerId}, string.Empty);");
                                    var response = client?.replenishCash(
                                        username: t_username,
                                        password: t_password,
                                        serialNumber: t_ssn,
                                        tranId: t_tranid,                               // Tag 31
                                        replenishAmount: transaction.ReloadAmount.ToIntegerCurrency(),  // Tag 35
                                        cardId: int.Parse(transaction.StoredValueInfo.AccountId),       // Tag 30
                                        consumerId: int.Parse(t_consumerId),             // Tag 37
                                        tranResult: string.Empty);                      // Tag 7E
                                    transaction.TransactionResult += response.ToXml();
                                    // Same decision tree as the card reload, with one extra case.
                                    // For RES_FAILED with "Temporary processing issue Please try
                                    // again", only a warning is logged: Status is left as it was
                                    // and the transaction is still saved below. ProcessTransaction
                                    // will then move a PROCESSING status to SUBMITTED.
                                    if (response.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                                    {
                                        if (response.actionCode == 1 && response.newTranId != 0)
                                        {
                                            logger.Info($"USAT actionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response.newTranId}");
                                            transaction.TransactionId = response.newTranId.ToString();
                                            // The retry re-enters Reload from the top, which
                                            // rebuilds the Sale and refetches the client before
                                            // resending.
                                            Reload(transaction);
                                        }
                                        else if (response.returnCode == (int)USATReturnCodeType.RES_FAILED && response.returnMessage == "Authentication failure")
                                        {
                                            // Need to handle authentication failures so we can alert system admin even though transaction will be terminated
                                            // This could potentially lose money, so we need to stop all processing and notify someone that a transaction is being lost
                                            // These failures come back as a return code of 0 + return message of Authentication failure
                                            logger.Error(creditHandlerService.OnAuthorizationFailure($"Reload replenishEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        }
                                        else if (response.returnCode == (int)USATReturnCodeType.RES_FAILED && response.returnMessage == "Temporary processing issue Please try again")
                                        {
                                            // This transaction can't be retried due to the shortlived nature of USAT reload reversal token, so we'll just save the update and continue on
                                            logger.Warn($"USAT Temporary processing issue. Please try again - TransactionId:{transaction.Id} ReloadAmount:{transaction.ReloadAmount}");
                                        }
                                        else
                                        {
                                            logger.Error($"Reload replenishCash: ReturnCode Failure = {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");
                                            // As in the card reload, a refusal overwrites
                                            // AccountId with the returned card id.
                                            transaction.StoredValueInfo.AccountId = response.cardId.ToString();
                                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        }
                                    }
                                    else
                                    {
                                        logger.Info($"Reload replenishCash: ReturnCode Success = {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");
                                        // Balance and sales are updated only on approval, and the
                                        // transaction is saved below on every outcome.
                                        transaction.StoredValueInfo.Balance = response.replenishBalanceAmount.ToCurrency();
                                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                        creditHandlerService.SaveSalesToDB(transaction);
                                    }

                                    // Save Results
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
                                logger.Error($"USAT Cash Reload - Missing Stored Value Info - Failed");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                creditHandlerService.SaveToDB(transaction);
                            }
                            break;
                        }

                    default:
                        {
                            logger.Error($"USAT Reload - Failure - Unknown TransactionMethod {transaction.TransactionMethod}");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            creditHandlerService.SaveToDB(transaction);
                            break;
                        }
                }
            }
            catch (Exception ex) { logger.Error(ex, "USAT an unhandled exception has occurred while trying to Reload account on Transaction:" + transaction.TransactionId); }
        }

        /// <summary>
        /// Submits each transaction's grand total to batch on the card swipe channel, one call per
        /// transaction, and saves each result separately. Each transaction has its own try block,
        /// so one failure marks only that transaction FAILURE and the loop moves on. Client and
        /// configuration are fetched again for every item.
        /// </summary>
        public void BatchTransactions(List<TransactionData> transactions)
        {
            foreach (var transaction in transactions)
            {
                try
                {
                    var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);

                    var ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_SERIALNUMBER);
                    var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_USERNAME);
                    var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDSWIPE_PROXIMITY_PASSWORD);
                    var t_ssn = serialNumberPrefix + ssn;

                    var t_total = transaction.GetGrandTotal().ToIntegerCurrency();
                    // The amount is the grand total converted with ToIntegerCurrency, and the id
                    // comes from GetUSATTransactionID, as in CreditSale.
                    var t_tranid = transaction.GetUSATTransactionID();

                    // The request text goes to the log here and is not stored in
                    // TransactionRequest.
                    logger.Info($"EPortConnectService.EC2Response response = client?.batch(Username, Password, {t_ssn}, {t_tranid}, {t_total}, TRAN_RESULT_SUCCESS, string.Empty, string.Empty)");
                    var response = client?.batch(
                        username: t_username,
                        password: t_password,
                        serialNumber: t_ssn,
                        tranId: t_tranid,               // Tag 31
                        batchAmount: t_total,          // Tag 51
                        tranResult: TRAN_RESULT_SUCCESS,
                        batchId: string.Empty,          // Tag 5F
                        cardData: string.Empty);        // Tag B1

                    // Only RES_OK counts as success. The response is not appended to
                    // TransactionResult, only logged on success.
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
                catch (Exception ex)
                {
                    // A null client or null response ends up here, so the transaction is marked
                    // FAILURE and saved.
                    logger.Error(ex, "USAT an unhandled exception has occurred while trying to BatchTransactions on Transaction:" + transaction.TransactionId);
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
        }

        /// <summary>
        /// Records a new attempt, then dispatches on TransactionType. Afterwards, any transaction
        /// still at PROCESSING is moved to SUBMITTED and saved. This catches paths that set no
        /// status, such as an exception caught inside the sale, lookup or reload methods, or a
        /// token registration whose preconditions were not met.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            // Called before anything else, so NumberOfAttempts in the log below already counts
            // this attempt.
            creditHandlerService.NewAttempt(transaction);

            logger.Info($"USAT ProcessTransaction: Transaction: {transaction.TransactionId} {transaction.TransactionMethod.ToString()} Attempt: {transaction.NumberOfAttempts}");

            switch (transaction.TransactionType)
            {
                case TransactionType.EMVSale:
                    {
                        // Only a positive grand total reaches the service. A zero or negative
                        // total is completed locally as a success.
                        if (transaction.GetGrandTotal() > 0M)
                        {
                            CreditSale(transaction);
                        }
                        else
                        {
                            // The local id is the current Unix time in seconds, so two zero-amount
                            // transactions in the same second get the same id.
                            transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                            transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                            // Sales rows are saved only when no reload is attached. A zero-total
                            // sale carrying a reload is marked SUCCESS and saved without sales
                            // rows.
                            if (transaction.ReloadAmount == 0.0M)
                            {
                                creditHandlerService.SaveSalesToDB(transaction);
                            }
                            creditHandlerService.SaveToDB(transaction);
                        }
                        break;
                    }

                case TransactionType.AccountInfo:
                    {
                        GetAccountInfo(transaction);
                        break;
                    }

                case TransactionType.StoredValueReload:
                    {
                        Reload(transaction);
                        break;
                    }

                case TransactionType.Register:
                    {
                        RegisterToken(transaction);
                        break;
                    }

                case TransactionType.UnRegister:
                    {
                        UnregisterToken(transaction);
                        break;
                    }

                case TransactionType.EMVRefund:
                    {
                        // Refunds are rejected locally with FAILURE and never sent.
                        logger.Error($"USAT - TransactionType: {transaction.TransactionType.ToString()} is unsupported");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                        break;
                    }

                default:
                    {
                        logger.Error($"USAT - TransactionType: {transaction.TransactionType.ToString()} is unknown");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                        break;
                    }
            }
            // Runs after every case. Paths that already set SUCCESS or FAILURE are unaffected.
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Creates a token for a stored-value card through tokenizeEncrypted on the e-commerce
        /// channel, using the billing postal code held in StoredValueInfo. On approval the token is
        /// stored as XML in transaction.Token, which GetAccountInfo, CreditSale and UnregisterToken
        /// read back with ToUSATCardToken.
        /// </summary>
        private void RegisterToken(TransactionData transaction)
        {
            try
            {
                // Get default USAT Client
                var client = GetClient(USATTerminalType.ECOMMERCE);

                var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                var t_ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);

                // When StoredValueInfo is missing or there is no stored-value swipe, the method
                // does nothing: Status is unchanged and nothing is saved. ProcessTransaction may
                // then mark the transaction SUBMITTED.
                if (transaction.StoredValueInfo != null)
                {
                    CardData cardData = transaction.CardSwipes.Where(x => x.CardType == CardType.StoredValueCard).FirstOrDefault();
                    if (cardData != null)
                    {
                        var t_tranid = transaction.GetUSATTransactionID();

                        // The billingPostalCode attribute is read here and again in the call, so
                        // it must already be among the StoredValueInfo attributes. An exception
                        // from reading it is handled by the catch below, which marks FAILURE and
                        // saves.
                        transaction.TransactionRequest = string.Format($"EPortConnectService.tokenizeEncrypted(Username, Password, {t_ssn}, {t_tranid}, {((CardReaderType)this.ReaderType).ToString()}, {cardData?.Track2.Length ?? 0}, cardData?.Track2, cardData?.KeySerialNumber, {transaction.StoredValueInfo.Attributes["billingPostalCode"]}, string.Empty, string.Empty)");
                        var response = client?.tokenizeEncrypted(
                            username: t_username,
                            password: t_password,
                            serialNumber: t_ssn,
                            tranId: t_tranid,                                   // Tag 31
                            readerType: this.ReaderType,                         // Tag DFDF 3C
                            trackLen: cardData?.Track2.Length ?? 0,             // Tag DFDF 3D
                            trackData: cardData?.Track2,                     // Tag DFDF 3E
                            keySerialNumber: cardData?.KeySerialNumber,      // Tag DFDF 3F
                            billingZip: transaction.StoredValueInfo.Attributes["billingPostalCode"],           // Tag B7
                            attributes: string.Empty,                                   // Tag 7D
                            tranResult: string.Empty);                                  // Tag 7E
                        transaction.TransactionResult += response.ToXml();
                        // Status is set to FAILURE first, and only the log text differs.
                        // RES_RESTRICTED_PAYMENT_METHOD gets its own message about the terminal's
                        // tokenize setup.
                        if (response.returnCode != (int)USATReturnCodeType.RES_APPROVED)
                        {
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            if (response.returnCode == (int)USATReturnCodeType.RES_RESTRICTED_PAYMENT_METHOD)
                            {
                                logger.Error($"USAT Tokenize: {t_tranid} {response.returnCode} {response.returnMessage} Failed - Most likely your ECOMMERCE Terminal doesn't have the tokenize profile template added - Contact USAT for resolution");
                            }
                            else
                            {
                                logger.Error($"USAT Tokenize: {t_tranid} {response.returnCode} {response.returnMessage} Failed");
                            }
                        }
                        else
                        {
                            logger.Info($"USAT Tokenize: {t_tranid} {response.returnCode} {response.returnMessage} Success");
                            // The token saved is the response's tokenHex paired with its card id,
                            // in the same shape ToUSATCardToken later splits into CardId and
                            // Token.
                            var token = new USATCardToken() { Token = response.tokenHex, CardId = response.cardId.ToString() };
                            transaction.Token = token.ToXml();
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        }
                        // Save Results
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "USAT an unhandled exception has occurred while trying to RegisterToken on Transaction:" + transaction.TransactionId);
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Removes a saved token through untokenize on the e-commerce channel. Both approved and
        /// declined responses count as success. As in RegisterToken, a missing StoredValueInfo or
        /// token leaves Status unchanged and saves nothing.
        /// </summary>
        private void UnregisterToken(TransactionData transaction)
        {
            try
            {
                // Get default USAT Client
                var client = GetClient(USATTerminalType.ECOMMERCE);

                var t_username = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_USERNAME);
                var t_password = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_PASSWORD);
                var t_ssn = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_ECOMMERCE_SERIALNUMBER);

                if (transaction.StoredValueInfo != null)
                {
                    // Token parsing happens inside the try, so unreadable token XML reaches the
                    // catch, which marks FAILURE and saves.
                    var token = transaction.Token.ToUSATCardToken();
                    if (token != null)
                    {
                        var t_tranid = transaction.GetUSATTransactionID();

                        // The request text includes the token's card id but writes the token value
                        // only as the word "Token".
                        transaction.TransactionRequest = string.Format("EPortConnectService.EC2Response response = client?.untokenize(Username, Password, " + t_ssn + ", " + token.CardId + ", Token, string.Empty)");
                        var response = client?.untokenize(
                            username: t_username,
                            password: t_password,
                            serialNumber: t_ssn,
                            cardId: int.Parse(token.CardId),
                            trackData: token.Token,
                            attributes: string.Empty);
                        transaction.TransactionResult += response.ToXml();
                        // RES_APPROVED and RES_DECLINED are both accepted, so a declined
                        // untokenize still ends as SUCCESS. Every other code is FAILURE. The log
                        // texts say Tokenize for both outcomes.
                        if (!(new List<int>() { (int)USATReturnCodeType.RES_APPROVED, (int)USATReturnCodeType.RES_DECLINED }).Contains(response.returnCode))
                        {
                            logger.Error($"USAT Tokenize: {t_tranid} {response.returnCode} {response.returnMessage} Failed");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        }
                        else
                        {
                            logger.Info($"USAT Tokenize: {t_tranid} {response.returnCode} {response.returnMessage} Success");
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        }
                        // Save Results
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
            }
            catch (Exception ex) { logger.Error(ex, "USAT an unhandled exception has occurred while trying to GetCardInfo on Transaction:" + transaction.TransactionId); transaction.Status = CreditHandlerTransactionStatus.FAILURE; creditHandlerService.SaveToDB(transaction); }
        }

        /// <summary>
        /// Classifies a swipe in place as StoredValueCard or CreditCard from its masked track 2.
        /// The first character is dropped and the next six are compared with the BIN list. Nothing
        /// is returned, and failures are only logged.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            // The entries are matched as exact six-character strings, including "6396**", which
            // matches only a masked value with asterisks in those two positions.
            List<string> bins = new List<string>
                {
                    "639621",
                    "639600",
                    "6396**"
                };
            try
            {
                if (!string.IsNullOrEmpty(cardData.Track2Masked))
                {
                    // A masked track ";639621******1234" becomes "639621" after Substring(1) and
                    // Take(6), so it is a StoredValueCard, while ";411111..." becomes "411111", a
                    // CreditCard. A one-character track gives an empty string, which matches
                    // nothing and is classified CreditCard.
                    if (bins.Contains(new String(cardData.Track2Masked.Substring(1).Take(6).ToArray())))
                    {
                        cardData.CardType = CardType.StoredValueCard;
                    }
                    else
                    {
                        cardData.CardType = CardType.CreditCard;
                    }
                }
                else
                {
                    // An empty or null masked track leaves CardType as it was.
                    logger.Error("USAT Attempt to get Card Type failed for Card Swipe - No valid payment information entered");
                }
            }
            catch (Exception ex) { logger.Error(ex, "An unhandled exception has occurred while deterimining Card Type"); }
        }

        /// <summary>
        /// The barcode argument is not examined, so every barcode is reported as not being a
        /// payment.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            return false;
        }

        /// <summary>
        /// Barcode payments are not offered by this handler.
        /// </summary>
        public bool HasBarcodePayment()
        {
            return false;
        }

        /// <summary>
        /// Promotion codes are not offered by this handler.
        /// </summary>
        public bool HasPromotionCodes()
        {
            return false;
        }

        /// <summary>
        /// Reports fingerprint support as available, with no check of the attached hardware.
        /// </summary>
        public bool HasFingerprint()
        {
            return true;
        }

        /// <summary>
        /// Reports that offline credit-card processing is not supported, although each charge still
        /// sends an offline attribute taken from transaction.Offline.
        /// </summary>
        public bool HasOfflineCC()
        {
            return false;
        }

        /// <summary>
        /// Reports NFC as available regardless of the reader detected by GettingSerialNumber, and
        /// contactless swipes are sent with the contactless entry type.
        /// </summary>
        public bool HasNFC()
        {
            return true;
        }

        /// <summary>
        /// Returns false without consulting the reader.
        /// </summary>
        public bool DeviceDriven()
        {
            return false;
        }

        /// <summary>
        /// Reports account management as supported, which matches the account lookup, reload and
        /// token register and unregister paths above.
        /// </summary>
        public bool HasAccountManagement()
        {
            return true;
        }



    }
}
