/*
 * The status, attempt count, last attempt and offline flag record how far a transaction has got
 * and whether it still waits to be resent.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    /// <summary>
    /// A credit handler transaction as stored; enums are kept as their names, the sale and card swipes as XML
    /// </summary>
    public class Transaction
    {
        [Key]
        public int Id { get; set; }
        public string TransactionId { get; set; }
        public string TransactionId2 { get; set; }
        public int NumberOfAttempts { get; set; }
        public decimal ReloadAmount { get; set; }
        public int ReloadTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        /// <summary>
        /// Parsed into TransactionMethod on read, so any alias name matches its value.
        /// </summary>
        public string TransactionMethod { get; set; }
        public string TransactionType { get; set; }
        /// <summary>
        /// SUCCESS, FAILURE and CLOSEBATCH count as final; SUBMITTED and PROCESSING count as
        /// pending for the offline queries.
        /// </summary>
        public string Status { get; set; }
        public string SaleData { get; set; }
        public string CardSwipeData { get; set; }
        public string StoredValueInfo { get; set; }
        public string Barcode { get; set; }
        public string Token { get; set; }
        public string TransactionData { get; set; }
        public string TransactionResult { get; set; }
        /// <summary>
        /// The GetOffline methods return only offline transactions whose status is pending.
        /// </summary>
        public bool Offline { get; set; }
        public bool InsufficientFunds { get; set; }
        public DateTime LastAttempt { get; set; }
    }
}
