using System;
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    /// <summary>
    /// The offline balance of a stored value account, found by the SHA-256 of its card number
    /// </summary>
    public class Balance
    {
        [Key]
        public string Hash { get; set; }
        public string AccountId { get; set; }
        public decimal Amount { get; set; }
        public string Attributes { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
