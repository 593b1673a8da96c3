/*
 * Rebuilds TransactionData objects from stored Transaction rows, and AccountInfo from Balance
 * rows. Sale and card swipes are stored as XML and read with serializers built once per process;
 * stored-value info and attributes are stored as JSON, and enum columns as their names. A row that
 * cannot be read is logged and skipped, so it does not fail the whole list.
 */
using DataModel;
using Newtonsoft.Json;
using NLog;
using Service.Device;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Service.CreditHandler.Helpers
{
    /// <summary>
    /// From the stored rows back to the credit handler's types (the reverse of CreditHandlerService.SaveToDB)
    /// </summary>
    public static class DataExtensions
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Building an XmlSerializer is costly, so both are built once and reused; Deserialize on a
        /// shared instance may be called from several threads.
        /// </summary>
        private static readonly XmlSerializer xs = new XmlSerializer(typeof(Sale));
        private static readonly XmlSerializer xcs = new XmlSerializer(typeof(List<CardData>));

        public static List<TransactionData> LoadFromData(this List<Transaction> transactions)
        {
            // Nulls from unreadable rows are filtered out, so the result can be shorter than the
            // input; the remaining rows keep their order.
            return transactions.Select(x => x.LoadFromData()).Where(x => x != null).ToList();
        }

        public static TransactionData LoadFromData(this Transaction transaction)
        {
            try
            {
                // Enum.Parse is case-sensitive and throws on null or an unknown name, and the
                // deserializers throw on malformed text; the catch turns any of these into null.
                // Empty SaleData gives a null Sale, and empty CardSwipeData gives an empty list.
                // IsNotRegistered, AuthorizationCode, TokenIdentity, PromoCode, BadgeNum and
                // ReloadTransaction are not read here and keep their defaults.
                return new TransactionData
                {
                    Id = transaction.Id,
                    TransactionId = transaction.TransactionId,
                    TransactionId2 = transaction.TransactionId2,
                    NumberOfAttempts = transaction.NumberOfAttempts,
                    ReloadAmount = transaction.ReloadAmount,
                    ReloadTransactionId = transaction.ReloadTransactionId,
                    TransactionDate = transaction.TransactionDate,
                    TransactionMethod = Enum.Parse<TransactionMethod>(transaction.TransactionMethod),
                    TransactionType = Enum.Parse<TransactionType>(transaction.TransactionType),
                    Status = Enum.Parse<CreditHandlerTransactionStatus>(transaction.Status),
                    Sale = string.IsNullOrEmpty(transaction.SaleData) ? null : (Sale)xs.Deserialize(new StringReader(transaction.SaleData)),
                    CardSwipes = string.IsNullOrEmpty(transaction.CardSwipeData) ? new List<CardData>() : (List<CardData>)xcs.Deserialize(new StringReader(transaction.CardSwipeData)),
                    StoredValueInfo = string.IsNullOrEmpty(transaction.StoredValueInfo) ? null : JsonConvert.DeserializeObject<AccountInfo>(transaction.StoredValueInfo),
                    Barcode = transaction.Barcode,
                    Token = transaction.Token,
                    TransactionRequest = transaction.TransactionData,
                    TransactionResult = transaction.TransactionResult,
                    Offline = transaction.Offline,
                    InsufficientFunds = transaction.InsufficientFunds,
                    LastAttempt = transaction.LastAttempt
                };
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"LoadFromData - Transaction Id: {transaction.Id} could not be read");
                return null;
            }
        }

        public static AccountInfo ToAccountInfo(this Balance balance)
        {
            // Attributes is never null: an empty column and a JSON null both end as an empty
            // dictionary. Malformed JSON is not caught here and throws to the caller.
            return new AccountInfo
            {
                AccountId = balance.AccountId,
                Balance = balance.Amount,
                Attributes = (string.IsNullOrEmpty(balance.Attributes) ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(balance.Attributes)) ?? new Dictionary<string, string>()
            };
        }
    }
}
