/*
 * A product the kiosk sells, keyed by its code, with its price, cost, deposit, discount, fee, up
 * to four taxes, category and barcodes.
 */
using System.ComponentModel.DataAnnotations;

namespace DataModel
{
    public class Product
    {
        /// <summary>
        /// Find, UpsertProduct and RemoveProducts look products up by this code.
        /// </summary>
        [Key]
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public string Area { get; set; }
        /// <summary>
        /// Set and cleared by area through the repository's lock methods; UpsertProduct keeps the
        /// stored value over the incoming one.
        /// </summary>
        public bool TempLocked { get; set; }
        public decimal Cost { get; set; }
        public decimal Deposit { get; set; }
        public decimal Discount { get; set; }
        public decimal Fee { get; set; }
        public decimal TaxRate1 { get; set; }
        public decimal TaxRate2 { get; set; }
        public decimal TaxRate3 { get; set; }
        public decimal TaxRate4 { get; set; }
        public string TaxID1 { get; set; }
        public string TaxID2 { get; set; }
        public string TaxID3 { get; set; }
        public string TaxID4 { get; set; }
        public string TaxName1 { get; set; }
        public string TaxName2 { get; set; }
        public string TaxName3 { get; set; }
        public string TaxName4 { get; set; }
        public bool HotButton { get; set; }
        public string CategoryCode { get; set; }
        public string Category { get; set; }
        public string Barcodes { get; set; }
    }
}
