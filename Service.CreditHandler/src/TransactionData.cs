/*
 * Carries one payment's state as plain settable properties with no logic of its own. LoadFromData
 * rebuilds it from a stored row, and the TransactionDataExtensions methods derive the stored-value
 * number and the totals from it.
 */
using DataModel;
using Service.Device;
using System;
using System.Collections.Generic;

namespace Service.CreditHandler
{
    /// <summary>
    /// One payment job handed from the screens through the credit handler service to its client
    /// </summary>
    public class TransactionData
    {
        #region Identity and Status
        public int Id { get; set; }
        public string TransactionId { get; set; }
        public string TransactionId2 { get; set; }
        public CreditHandlerTransactionStatus Status { get; set; }
        public TransactionType TransactionType { get; set; }
        public TransactionMethod TransactionMethod { get; set; }
        /// <summary>
        /// Defaults to local time when the object is constructed; LoadFromData overwrites it with
        /// the stored date.
        /// </summary>
        public DateTime TransactionDate { get; set; } = DateTime.Now;
        public DateTime LastAttempt { get; set; }
        public int NumberOfAttempts { get; set; }
        public bool Offline { get; set; }
        public bool InsufficientFunds { get; set; }
        public bool IsNotRegistered { get; set; }
        public string TransactionRequest { get; set; }
        public string TransactionResult { get; set; }
        public string AuthorizationCode { get; set; }
        #endregion

        #region Payment
        public Sale Sale { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new object has a non-null CardSwipes.
        /// </summary>
        public List<CardData> CardSwipes { get; set; } = new List<CardData>();
        public AccountInfo StoredValueInfo { get; set; }
        public string Barcode { get; set; }
        public string Token { get; set; }
        public string TokenIdentity { get; set; }
        public string PromoCode { get; set; }
        public string BadgeNum { get; set; }
        public decimal ReloadAmount { get; set; }
        /// <summary>
        /// LoadFromData restores this id, but it does not fill ReloadTransaction below.
        /// </summary>
        public int ReloadTransactionId { get; set; }
        public TransactionData ReloadTransaction { get; set; }
        #endregion
    }
}
