/*
 * Contract for a payment back end: it processes single or batched TransactionData, resolves a
 * card's data type, and reports through boolean queries which optional payment features it
 * supports.
 */
using Service.Device;
using System.Collections.Generic;

namespace Service.CreditHandler
{
    public interface ICreditHandlerClient
    {
        void ProcessTransaction(TransactionData transaction);
        void GetCardDataType(CardData cardData);
        void BatchTransactions(List<TransactionData> transactions);

        bool IsBarcodePayment(string barcode);
        bool HasBarcodePayment();
        bool HasPromotionCodes();
        bool HasFingerprint();
        bool HasNFC();
        bool HasOfflineCC();

        string StoredValueName { get; }
        bool DeviceDriven();
        bool HasAccountManagement();
    }
}
