/*
 * A stored value reload kept for the back office; once Sent is set, GetPendingReloads no longer
 * returns it.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    public class Reload
    {
        [Key]
        public int Id { get; set; }
        public string TransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public decimal ReloadAmount { get; set; }
        public PaymentTypes PaymentTypeId { get; set; }
        public string PaymentTransactionId { get; set; }
        public bool Sent { get; set; }
    }
}
