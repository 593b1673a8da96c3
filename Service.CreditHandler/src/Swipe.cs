/*
 * Drives a card terminal through serial commands on castlesTerminal as a device-driven credit
 * client. The constructor calls Init, which fetches the terminal serial number on a background
 * task and registers a status command with a five-minute interval on the terminal's runner. Each
 * status result tracks the ACI connection flag, reports changes through OnClientFailure and copies
 * the terminal's cart limits into configuration. Purchases send the sale total to the terminal and
 * block until it answers; every transaction is marked offline, and only PURCHASE is handled.
 */
using DataModel;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler.Commands.Swipe;
using Service.CreditHandler.Helpers;
using Service.Device;
using Service.Device.Helpers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Service.CreditHandler
{
    public class Swipe : ICreditHandlerClient
    {
        #region Member Fields      

        readonly Logger logger = LogManager.GetCurrentClassLogger();

        ICastlesTerminal castlesTerminal;
        ICreditHandlerService creditHandlerService;
        IConfigurationService configurationService;

        /// <summary>
        /// Last connection state seen from the status command. It starts false, so the first status
        /// that reports a connection counts as a change.
        /// </summary>
        bool aciConnected = false;
        #endregion

        #region Public Properties
        public string StoredValueName { get; private set; }

        public string TransactionMessage { get; private set; }

        #endregion

        #region Public Functions
        public Swipe(ICastlesTerminal castlesTerminal, ICreditHandlerService creditHandlerService, IConfigurationService configurationService)
        {
            StoredValueName = "Swipe";
            this.castlesTerminal = castlesTerminal;
            this.creditHandlerService = creditHandlerService;
            this.configurationService = configurationService;
            // Init runs from the constructor, so the status command is registered as soon as the
            // client exists.
            Init();
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// The serial number fetch runs on a background task that is never awaited, so the
        /// constructor returns before SerialNumber is set; GetResponse blocks only that task.
        /// </summary>
        private void Init()
        {
            // -- Only called once to retrieve the Serial Number from the Streamline UPT 1000.
            var task = Task.Factory.StartNew(() =>
            {
                var getSerialNumberCommand = new GetSerialNumberCommand();
                castlesTerminal.SubmitCommand(getSerialNumberCommand);
                getSerialNumberCommand.GetResponse();
                // Leading zeros are stripped, e.g. "000123" becomes "123"; the log line below
                // prints the untrimmed value.
                castlesTerminal.SerialNumber = getSerialNumberCommand.SerialNumber.TrimStart('0');
                logger.Info("GetSerialNumberCommand retrieved serial number: " + getSerialNumberCommand.SerialNumber + " from the UPT1000 device");
            });

            var statusCommand = new GetStatusCommand();
            statusCommand.CommandComplete += GetStatusCommand_CommandComplete;
            // Interval is five minutes, and each completion of this command raises
            // GetStatusCommand_CommandComplete.
            RunnerCommand command = new RunnerCommand() { SerialCommand = statusCommand, Interval = new TimeSpan(0, 5, 0), LastRun = DateTime.Now };
            castlesTerminal.AddRunnerCommand("ACIStatus", command);
        }

        /// <summary>
        /// A false success means a timeout, which is reported as a client failure. On success, this
        /// method reports connection changes and syncs the cart limits.
        /// </summary>
        private void GetStatusCommand_CommandComplete(object sender, bool success)
        {
            if (success)
            {
                GetStatusCommand command = (GetStatusCommand)sender;

                // Only a change is reported. The message is chosen from the old state and the flag
                // is then flipped, which leaves it equal to IsAciConnected.
                if (command.IsAciConnected != aciConnected)
                {
                    string message = "";
                    if (aciConnected)
                    {
                        message = "Castles UPT1000 - The terminal is not connected with the ACI";
                        logger.Warn(message);
                    }
                    else
                    {
                        message = "Castles UPT1000 - The terminal is now connected with the ACI";
                        logger.Info(message);
                    }

                    // Both losing and regaining the connection are passed to OnClientFailure.
                    creditHandlerService.OnClientFailure(message);

                    aciConnected = !aciConnected;
                }

                // Missing settings read as 0, so any nonzero terminal limit overwrites them, e.g.
                // 0 becomes 25.00.
                var maxAmount = configurationService.GetValue(SettingNames.SHOPPINGCART_MAXAMOUNT, 0.0M);
                var maxQuantity = configurationService.GetValue(SettingNames.SHOPPINGCART_MAXQUANTITY, 0);

                // The terminal value wins whenever the two differ, and the log shows the old
                // value, then the new one.
                if (command.MaxAmount != maxAmount)
                {
                    logger.Info("GetStatusCommand - Update to ShoppingCart.MaxAmount " + maxAmount.ToString("c") + " -> " + command.MaxAmount.ToString("c"));
                    configurationService.SaveToDB(SettingNames.SHOPPINGCART_MAXAMOUNT, command.MaxAmount.ToString());
                }

                if (command.MaxVends != maxQuantity)
                {
                    logger.Info("GetStatusCommand - Update to ShoppingCart.MaxQuantity " + maxQuantity.ToString() + " -> " + command.MaxVends.ToString());
                    configurationService.SaveToDB(SettingNames.SHOPPINGCART_MAXQUANTITY, command.MaxVends.ToString());
                }
            }
            else
            {
                creditHandlerService.OnClientFailure("GetStatusCommand - Timeout");
            }
        }

        /// <summary>
        /// The call returns as soon as the command is submitted; its outcome is only logged by
        /// ResetCommand_CommandComplete.
        /// </summary>
        public void RebootTerminal()
        {
            var command = new RebootTerminalCommand();
            command.CommandComplete += ResetCommand_CommandComplete;
            castlesTerminal.SubmitCommand(command);
        }

        private void ResetCommand_CommandComplete(object sender, bool success)
        {
            if (success)
            {
                logger.Info("Swipe - RebootTerminal command complete");
            }
            else
            {
                logger.Error("Swipe - RebootTerminal command failure");
            }
        }


        #endregion

        #region Not Implemented

        public void BatchTransactions(List<TransactionData> transactions) { return; }

        public bool IsBarcodePayment(string barcode)
        {
            return false;
        }

        public bool HasBarcodePayment()
        {
            return false;
        }

        /// <summary>
        /// Swipes are not classified, because Purchase sends only totals to the terminal.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            return;
        }

        /// <summary>
        /// Every transaction is flagged Offline before dispatch, including failed and zero-total
        /// ones.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            creditHandlerService.NewAttempt(transaction);

            transaction.Offline = true;

            switch (transaction.TransactionType)
            {
                case TransactionType.PURCHASE:

                    // -- Add amount to ICreditHandler.Sale and CreditCall.SaleRequest
                    // -- Only call Sale if grandTotalAmount > 0
                    // -- Complete shopping cart workflow when grandTotalAmount < 0.01
                    if (transaction.GetGrandTotal() > 0)
                    {
                        // A positive total goes to the terminal; a total of 0 completes locally
                        // below without contacting it.
                        Purchase(transaction);
                    }
                    else
                    {
                        // -- Here we are going to generate a timestamp to act like the transaction ID
                        transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                        // -- Make sure this transaction doesn't save to sales or produce an audit log entry.  But we do want it saved to the transaction history.
                        if (transaction.ReloadAmount == 0)
                        {
                            // As in OneCard, SaveSalesToDB runs only when ReloadAmount is 0, while
                            // SaveToDB always runs.
                            creditHandlerService.SaveSalesToDB(transaction);
                        }
                        creditHandlerService.SaveToDB(transaction);
                    }
                    break;

                default:
                    // INQUIRY, REFUND and every other non-purchase type fail here without a
                    // terminal call.
                    logger.Error("Swipe - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;

            }
        }

        /// <summary>
        /// Sends the sale total and item count to the terminal and blocks on GetResponse until it
        /// replies. The raw response bytes are logged before the result is read.
        /// </summary>
        private void Purchase(TransactionData transaction)
        {
            SaleTotal saleTotal = transaction.GetSaleTotal();
            SaleTransactionCommand command = new SaleTransactionCommand(saleTotal.Total, saleTotal.TotalItems);
            castlesTerminal.SubmitCommand(command);

            byte[] response = command.GetResponse();
            logger.Info(SerialCommandRunner.PrintByteArray(response));
            if (command.Result.TransactionResult == SwipeSaleTransactionResult.SUCCESS)
            {
                // TransactionId comes from GenerateTimestamp, not from the terminal result; the
                // STAN and last four digits go only into TransactionResult.
                transaction.TransactionId = transaction.GenerateTimestamp().ToString();
                transaction.TransactionResult = "SUCCESS " + transaction.GetGrandTotal().ToString("c") +
                    " CARD TYPE:" + command.Result.CardBrand + " STAN:" + command.Result.Stan + " CARD(LAST4):" + command.Result.CardNumber;

                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                // Only approved sales reach SaveSalesToDB; the SaveToDB call below runs for both
                // outcomes.
                creditHandlerService.SaveSalesToDB(transaction);
            }
            else
            {
                transaction.TransactionResult = "FAILURE " + command.Result.TransactionResult.ToString() + " " + transaction.GetGrandTotal().ToString("c") +
                    " CARD TYPE:" + command.Result.CardBrand + " STAN:" + command.Result.Stan + " CARD(LAST4):" + command.Result.CardNumber;
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }
            creditHandlerService.SaveToDB(transaction);
        }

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
        /// NFC is for EMV/CL cards on the Swipe Client.
        /// </summary>
        /// <returns></returns>
        public bool HasNFC()
        {
            return false;
        }

        /// <summary>
        /// DeviceDriven transactions are intended for Swipe Clients only.  The device initiates and returns a card/transaction.
        /// </summary>
        /// <returns></returns>
        public bool DeviceDriven()
        {
            // The only capability this client reports as true.
            return true;
        }

        /// <summary>
        /// As of 07/20/2023 Swipe does not have Account Management
        /// </summary>
        /// <returns></returns>
        public bool HasAccountManagement()
        {
            return false;
        }

        #endregion


    }
}
