using DataModel;
using NLog;
using Service.CreditHandler;
using System;
using System.Threading.Tasks;

namespace Service.Session
{
    /// <summary>
    /// The customer's stored value account: each call runs in the background on the credit handler's stored value client
    /// (VeCashCard or Demo) and raises the event the processing screen routes its outcome on
    /// </summary>
    public class StoredValueActivity : IStoredValueActivity
    {
        #region Private Fields
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ICreditHandlerService creditHandlerService;
        #endregion

        #region Events
        public event EventHandler<TransactionData> GetInfoSuccess;
        public event EventHandler<TransactionData> GetInfoFailure;
        public event EventHandler<TransactionData> RegistrationSuccess;
        public event EventHandler<TransactionData> RegistrationFailure;
        #endregion

        #region Public Properties
        /// <summary>
        /// The call last made, from its start: a timed out screen reads and marks it
        /// </summary>
        public TransactionData Transaction { get; private set; }
        #endregion

        #region Constructors
        public StoredValueActivity(ICreditHandlerService creditHandlerService)
        {
            this.creditHandlerService = creditHandlerService;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Opens an account for the card in accountInfo.Barcode; a refused one comes back as Invalid (the holder exists)
        /// </summary>
        public void Register(AccountInfo accountInfo, bool logIn)
        {
            Run(For(accountInfo), (client, x) => client.StoredValueVECardCreateAccount(x), RegistrationSuccess, RegistrationFailure);
        }

        /// <summary>
        /// Logs in by email or phone (SearchEntry) with the PIN; refusals leave "403" (PIN) or "404" (unknown) in the client's ResultMessage
        /// </summary>
        public void AccountSearch(AccountInfo accountInfo, bool isLoginingToAccount)
        {
            Run(For(accountInfo), (client, x) => client.StoredValueSearchAccount(x), GetInfoSuccess, RegistrationFailure);
        }

        /// <summary>
        /// Adds the card in transaction.Barcode to the holder a registration was refused for, found by its e-mail or phone
        /// and the PIN; the outcome comes back as a log in's
        /// </summary>
        public void AddNewCard(TransactionData transaction)
        {
            Run(transaction, (client, x) => { client.isAddingNewCard = true; client.StoredValueSearchAccount(x); }, GetInfoSuccess, RegistrationFailure);
        }

        public void UpdateInfo(TransactionData transaction)
        {
            Run(transaction, (client, x) => client.StoredValueVECardUpdateInfo(x), GetInfoSuccess, GetInfoFailure);
        }

        /// <summary>
        /// Has a PIN reset link sent to the holder found by SearchEntry
        /// </summary>
        public void RecoverPin(AccountInfo accountInfo)
        {
            Run(For(accountInfo), (client, x) => client.StoredValuePinRecover(x), GetInfoSuccess, GetInfoFailure);
        }

        /// <summary>
        /// Asks anew for the account of the last call's card
        /// </summary>
        public void GetInfo(bool refresh)
        {
            var inquiry = new TransactionData { TransactionType = TransactionType.StoredValueBalanceInquiry, Barcode = Transaction.Barcode };
            Run(inquiry, (client, x) => client.StoredValueVECardAccountDetails(x), GetInfoSuccess, GetInfoFailure);
        }

        /// <summary>
        /// The server did not answer in time: the call is marked offline
        /// </summary>
        public void SetOffline()
        {
            Transaction.Offline = true;
        }
        #endregion

        #region Private Methods
        private static TransactionData For(AccountInfo accountInfo)
        {
            return new TransactionData { Barcode = accountInfo.Barcode, StoredValueInfo = accountInfo };
        }

        private void Run(TransactionData transaction, Action<dynamic, TransactionData> call, EventHandler<TransactionData> success, EventHandler<TransactionData> failure)
        {
            Transaction = transaction;
            transaction.Status = CreditHandlerTransactionStatus.PROCESSING;
            Task.Run(() =>
            {
                try
                {
                    call(creditHandlerService.Client, transaction);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "StoredValueActivity - the stored value client could not carry out the call");
                }
                (transaction.Status == CreditHandlerTransactionStatus.SUCCESS ? success : failure)?.Invoke(this, transaction);
            });
        }
        #endregion
    }
}
