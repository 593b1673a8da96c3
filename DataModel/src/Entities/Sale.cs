using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    /// <summary>
    /// A sale; also written as XML into Transaction.SaleData, so no back references
    /// </summary>
    public class Sale
    {
        [Key]
        public int Id { get; set; }
        public string TransactionId { get; set; }
        public string BadgeNum { get; set; }
        public DateTime TransactionDate { get; set; }
        public bool TieredPricing { get; set; }
        public PaymentTypes PaymentTypeId { get; set; }
        public decimal GrandTotal { get; set; }
        public bool Sent { get; set; }
        public List<SaleItem> SaleItems { get; set; } = new List<SaleItem>();
    }
}
