using Service.CreditHandler.Helpers;
using Service.Device;
using System;
using System.Linq;

namespace Service.CreditHandler
{
    public static class TransactionDataExtensions
    {
        /// <summary>
        /// The stored value account the transaction is for: the scanned barcode, else the account number on a swiped
        /// stored value card, else the registered token; empty when it has none
        /// </summary>
        public static string GetStoredValueCardNumber(this TransactionData transaction)
        {
            if (!string.IsNullOrEmpty(transaction.Barcode))
            {
                return transaction.Barcode;
            }

            // Only the first StoredValue swipe counts; a null CardSwipes list falls through to the
            // token.
            var card = transaction.CardSwipes?.FirstOrDefault(x => x.CardType == CardType.StoredValue);
            var track = card?.Track2Masked;
            if (!string.IsNullOrEmpty(track))
            {
                // Drops a leading ';' and keeps the text before the first '=': ";1234=5678" gives
                // "1234". Without '=' the whole rest is returned.
                return track.TrimStart(';').Split('=')[0];
            }

            return transaction.Token ?? string.Empty;
        }

        public static bool IsStoredValue(this TransactionData transaction)
        {
            return !string.IsNullOrEmpty(transaction.GetStoredValueCardNumber());
        }

        public static decimal GetGrandTotal(this TransactionData transaction)
        {
            return transaction.Sale?.GrandTotal ?? decimal.Zero;
        }

        public static SaleTotal GetSaleTotal(this TransactionData transaction)
        {
            return new SaleTotal
            {
                Total = transaction.GetGrandTotal(),
                TotalItems = transaction.Sale?.SaleItems?.Sum(x => x.Quantity) ?? 0
            };
        }

        /// <summary>
        /// Unix seconds now, as the clients number their transactions
        /// </summary>
        public static long GenerateTimestamp(this TransactionData transaction)
        {
            // Does not read the transaction; calls within the same second return the same value.
            return DateTimeOffset.Now.ToUnixTimeSeconds();
        }
    }
}
