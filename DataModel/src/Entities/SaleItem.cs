/*
 * One line of a sale: the product and the barcode scanned for it, quantity, price, deposit,
 * discount, fee, and up to four tax amounts with a rate and id for each.
 */
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    public class SaleItem
    {
        [Key]
        public int Id { get; set; }
        public string PromotionId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string ScannedBarcode { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Deposit { get; set; }
        public decimal Discount { get; set; }
        public decimal Fee { get; set; }
        /// <summary>
        /// Tax1 to Tax4 pair by number with TaxRate1 to TaxRate4 and TaxId1 to TaxId4.
        /// </summary>
        public decimal Tax1 { get; set; }
        public decimal Tax2 { get; set; }
        public decimal Tax3 { get; set; }
        public decimal Tax4 { get; set; }
        public decimal TaxRate1 { get; set; }
        public decimal TaxRate2 { get; set; }
        public decimal TaxRate3 { get; set; }
        public decimal TaxRate4 { get; set; }
        public string TaxId1 { get; set; }
        public string TaxId2 { get; set; }
        public string TaxId3 { get; set; }
        public string TaxId4 { get; set; }
    }
}
