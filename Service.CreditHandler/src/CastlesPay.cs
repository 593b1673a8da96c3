/*
 * Runs card purchases on a payment terminal reached through castlesTerminal. Building the client
 * starts a background read of the terminal's serial number and registers a heartbeat command that
 * runs every minute; its completion handler copies the offline flag, pending count and IP address
 * onto the shared terminal object. ProcessTransaction records a new attempt, sends a purchase to
 * the terminal as a sale command and saves the outcome through creditHandlerService, while any
 * other transaction type is saved as a failure. Card data typing is handed to the heartland field,
 * and every capability check here answers false.
 */
using DataModel;
using NLog;
using Service.Configuration;
using Service.CreditHandler.Commands.GlobalConnectCastles;
using Service.Device;
using Service.Device.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Service.CreditHandler
{
    /// <summary>
    /// Keeps no per-transaction state: a purchase runs to completion on the caller's thread, while
    /// the serial read runs in a started task and the heartbeat runs through the terminal's runner.
    /// </summary>
    public class CastlesPay : ICreditHandlerClient
    {
        #region Member Fields

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared with the rest of the program: commands are submitted to it, and the serial read
        /// and heartbeat handler write their findings back onto its properties.
        /// </summary>
        ICastlesTerminal castlesTerminal;
        ICreditHandlerService creditHandlerService;
        /// <summary>
        /// Used only to classify card data in GetCardDataType.
        /// </summary>
        Heartland heartland;
        #endregion

        #region Public Properties
        public string StoredValueName { get; private set; }

        #endregion

        #region Public Functions
        /// <summary>
        /// Init is called last, so castlesTerminal is already set when the serial read and
        /// heartbeat registration use it.
        /// </summary>
        public CastlesPay(ICastlesTerminal castlesTerminal, ICreditHandlerService creditHandlerService, Heartland heartland, IConfigurationService configurationService)
        {
            StoredValueName = "CastlesPay";
            this.castlesTerminal = castlesTerminal;
            this.creditHandlerService = creditHandlerService;
            this.heartland = heartland;
            Init();
        }

        /// <summary>
        /// Nothing is returned to the caller; the outcome is reported only by
        /// ResetCommand_CommandComplete, which logs it.
        /// </summary>
        public void RebootTerminal()
        {
            var command = new ResetCommand();
            // The handler is attached before submitting, so a completion raised while the command
            // is being submitted is not missed.
            command.CommandComplete += ResetCommand_CommandComplete;
            castlesTerminal.SubmitCommand(command);
        }

        /// <summary>
        /// Delegates entirely to the heartland field; this class adds nothing to the
        /// classification.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            heartland.GetCardDataType(cardData);
        }

        public void ProcessTransaction(TransactionData transaction)
        {
            // Called before the type is checked, so it also runs for transaction types that are
            // then rejected.
            creditHandlerService.NewAttempt(transaction);

            switch (transaction.TransactionType)
            {
                case TransactionType.PURCHASE:
                    Purchase(transaction);
                    break;

                // Every type other than PURCHASE ends here: nothing is sent to the terminal, and
                // the transaction is saved with FAILURE.
                default:
                    logger.Error("CastlesPay - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;
            }
        }

        #endregion

        #region Private Functions

        private void Init()
        {
            // -- Only called once to retrieve the Serial Number the terminal's heartbeat is posted under.
            Task.Factory.StartNew(() =>
            {
                var getSettingsCommand = new GetSettingsCommand(GctSetting.SERIALNUMBER);
                castlesTerminal.SubmitCommand(getSettingsCommand);
                // Called inside the task, so any wait in GetResponse holds up that task and not
                // the constructor.
                getSettingsCommand.GetResponse();
                // TrimStart('0') drops leading zeros only, e.g. "00012345" becomes "12345" while
                // "10200" is unchanged; the log line below prints the untrimmed value.
                castlesTerminal.SerialNumber = getSettingsCommand.SerialNumber.TrimStart('0');
                logger.Info("GetSettingsCommand retrieved serial number: " + getSettingsCommand.SerialNumber + " from the UPT1000 device");
            });

            // -- The terminal's heartbeat carries its offline flag, pending transaction count and IP address.
            var sessionBeginCommand = new SessionBeginCommand();
            sessionBeginCommand.CommandComplete += SessionBeginCommand_CommandComplete;
            // Interval is zero hours, one minute, zero seconds; LastRun starts at the moment of
            // registration.
            RunnerCommand command = new RunnerCommand() { SerialCommand = sessionBeginCommand, Interval = new TimeSpan(0, 1, 0), LastRun = DateTime.Now };
            castlesTerminal.AddRunnerCommand("Heartbeat", command);
        }

        private void SessionBeginCommand_CommandComplete(object sender, bool success)
        {
            SessionBeginCommand command = (SessionBeginCommand)sender;
            // Requires both the completion flag and a HEARTBEAT result; otherwise the terminal
            // keeps its previous offline flag, pending count and IP address.
            if (success && command.Result == GCCastlesTransactionResult.HEARTBEAT)
            {
                castlesTerminal.Offline = command.Offline;
                castlesTerminal.PendingTransactions = command.PendingTransactions;
                castlesTerminal.IpAddress = command.IpAddress;
            }
            else
            {
                logger.Error("CastlesPay - SessionBeginCommand gave no heartbeat: " + command.Result.ToString());
            }
        }

        private void ResetCommand_CommandComplete(object sender, bool success)
        {
            // Success needs both the completion flag and a SUCCESS result; if either fails, an
            // error is logged and nothing else changes.
            if (success && ((ResetCommand)sender).Result == GCCastlesTransactionResult.SUCCESS)
            {
                logger.Info("CastlesPay - RebootTerminal command complete");
            }
            else
            {
                logger.Error("CastlesPay - RebootTerminal command failure");
            }
        }

        /// <summary>
        /// Submits the grand total as a sale, reads the response, then fills in the transaction
        /// from the command's result before saving it.
        /// </summary>
        private void Purchase(TransactionData transaction)
        {
            SaleTransactionCommand command = new SaleTransactionCommand(transaction.GetGrandTotal());
            castlesTerminal.SubmitCommand(command);

            // Result is checked only after GetResponse has returned, and the raw bytes are logged
            // first whatever the outcome.
            byte[] response = command.GetResponse();
            logger.Info(SerialCommandRunner.PrintByteArray(response));
            if (command.Result == GCCastlesTransactionResult.SUCCESS)
            {
                transaction.TransactionId = command.TransactionId;
                // Example: with a grand total of 5 under a US culture, the "c" format gives
                // "SUCCESS $5.00 TRANSACTION ID:" followed by the terminal's id.
                transaction.TransactionResult = "SUCCESS " + transaction.GetGrandTotal().ToString("c") + " TRANSACTION ID:" + command.TransactionId;
                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                // Only successful purchases are written as sales; this comes before the general
                // save below.
                creditHandlerService.SaveSalesToDB(transaction);
            }
            else
            {
                // Holds FAILURE, then the result's enum name, then the total in the current
                // culture's currency format.
                transaction.TransactionResult = "FAILURE " + command.Result.ToString() + " " + transaction.GetGrandTotal().ToString("c");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }
            // Runs on both paths, so every purchase ends with its status and result text saved.
            creditHandlerService.SaveToDB(transaction);
        }

        #endregion

        #region Not Implemented

        /// <summary>
        /// Accepts a batch and does nothing with it; the list is left unchanged.
        /// </summary>
        public void BatchTransactions(List<TransactionData> transactions) { return; }

        /// <summary>
        /// Returns false for any barcode, including null, so no barcode counts as a payment through
        /// this client.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            return false;
        }

        /// <summary>
        /// This and the capability checks below all return false, so callers see none of these
        /// features for this client.
        /// </summary>
        public bool HasBarcodePayment()
        {
            return false;
        }

        public bool HasPromotionCodes()
        {
            return false;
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
            return false;
        }

        public bool DeviceDriven()
        {
            return false;
        }

        public bool HasAccountManagement()
        {
            return false;
        }

        #endregion
    }
}
