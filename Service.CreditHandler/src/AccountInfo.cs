/*
 * Holds one stored value account's details as plain settable properties with no behaviour of its
 * own, so whoever fills it decides which fields are set.
 */
using System.Collections.Generic;

namespace Service.CreditHandler
{
    /// <summary>
    /// A stored value account as a client or the offline balance reports it
    /// </summary>
    public class AccountInfo
    {
        public string AccountId { get; set; }
        public string AccountHolderId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PhoneNumber { get; set; }
        public string PinNumber { get; set; }
        public bool isSMSChecked { get; set; }
        public bool isEmailChecked { get; set; }
        public decimal Balance { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until a caller assigns a dictionary; check it before
        /// reading keys.
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; }
        public string Email { get; set; }
        public string Barcode { get; set; }
        public string SearchEntry { get; set; }
        public StoredValueTransactionType StoredValueTransactionType { get; set; }
    }
}
