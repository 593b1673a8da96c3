/*
 * Stands in for a real card-processing client: it reads no device and contacts no processor,
 * reports a fixed set of capabilities, and moves each transaction through a fixed pair of statuses
 * that it saves through the injected service. The final status defaults to SUCCESS and can be
 * changed with SetTransactionOutputStatus before calling ProcessTransaction, so callers can drive
 * other outcomes.
 */
using Service.Device;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Service.CreditHandler
{
    public class MockCreditHandlerClient : ICreditHandlerClient
    {
        #region Private Fields
        private CreditHandlerTransactionStatus outputStatus;
        private IMagneticStripeReader msr;
        private ICreditHandlerService creditHandlerService;
        #endregion

        #region Public Properties
        public string StoredValueName { get; private set; }
        #endregion

        #region Constructors
        public MockCreditHandlerClient(IMagneticStripeReader msr, ICreditHandlerService creditHandlerService)
        {
            StoredValueName = "Mock Stored Value";
            outputStatus = CreditHandlerTransactionStatus.SUCCESS;
            this.msr = msr;
            this.creditHandlerService = creditHandlerService;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Applies to every later ProcessTransaction call on this instance; transactions already
        /// processed keep their status.
        /// </summary>
        public void SetTransactionOutputStatus(CreditHandlerTransactionStatus outputStatus)
        {
            this.outputStatus = outputStatus;
        }

        /// <summary>
        /// Saves the transaction twice, first as PROCESSING and then, after a blocking half-second
        /// pause, with the configured output status, so the stored record passes through both
        /// states.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            transaction.Status = CreditHandlerTransactionStatus.PROCESSING;
            creditHandlerService.SaveToDB(transaction);
            Task.Delay(500).Wait();
            transaction.Status = outputStatus;
            creditHandlerService.SaveToDB(transaction);
        }

        /// <summary>
        /// Every card is classified as CC, whatever data it holds.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            cardData.CardType = CardType.CC;
        }

        public bool IsBarcodePayment(string barcode) => false;

        public void BatchTransactions(List<TransactionData> transactions) { }

        public bool HasBarcodePayment() { return false; }

        public bool HasPromotionCodes() { return false; }

        public bool HasFingerprint() { return false; }

        public bool HasOfflineCC() { return false; }

        public bool HasNFC() { return false; }

        public bool DeviceDriven() { return false; }

        /// <summary>
        /// Account management is the only capability this client reports as available.
        /// </summary>
        public bool HasAccountManagement() { return true; }
        #endregion
    }
}
