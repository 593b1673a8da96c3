/*
 * Contract for the service that fronts an ICreditHandlerClient, which is set through
 * SetCreditHandlerClient and read back through Client. It accepts transactions, forwards
 * capability queries, and offers offline purchase, reload and balance lookup by credential. It
 * also saves transactions and attempts to a database and is started and stopped explicitly.
 * Client, transaction, reversal, authorization and pending-offline problems are published through
 * string-carrying events.
 */
using DataModel;
using Service.Device;
using System;

namespace Service.CreditHandler
{
    public interface ICreditHandlerService
    {
        event EventHandler<string> ClientFailure;
        event EventHandler<string> TransactionFailure;
        event EventHandler<string> TransactionReversed;
        event EventHandler<string> PendingOfflineTransactions;
        event EventHandler<string> AuthorizationFailure;
        event EventHandler ServiceStarted;

        ICreditHandlerClient Client { get; }

        void SubmitTransaction(TransactionData transaction);
        bool IsBarcodePayment(string barcode);
        bool HasBarcodePayment();
        bool HasPromotionCodes();
        bool HasFingerprint();
        bool HasNFC();
        void GetCardDataType(CardData cardData);

        int GetPendingTransactionsCount();
        string GetStoredValueName();

        void Stop();
        void Start();
        void SetCreditHandlerClient(ICreditHandlerClient client);

        bool ReloadOffline(TransactionData transaction);
        Balance GetOfflineBalance(string credential);
        bool PurchaseOffline(TransactionData transaction);
        bool CanRunOffline(TransactionData transaction);

        string OnAuthorizationFailure(string errorMsg);
        string OnClientFailure(string errorMessage);
        string OnPendingOfflineTransactions(int pendingProcessingCount);
        void ReverseTransaction(string message);

        /// <summary>
        /// SaveToDB returns an int, unlike the other save methods, which return nothing.
        /// </summary>
        int SaveToDB(TransactionData transaction);
        void NewAttempt(TransactionData transaction);
        void SaveSalesToDB(TransactionData transaction);
        void SaveReloadToDB(TransactionData transaction);
    }
}
