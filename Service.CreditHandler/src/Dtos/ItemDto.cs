/*
 * One line item of a purchase: barcode, description, price, deposit, tax and an integer quantity.
 */
namespace Service.CreditHandler
{
    public class ItemDto
    {
        public string barcode { get; set; }
        public decimal price { get; set; }
        public decimal deposit { get; set; }
        public string description { get; set; }
        public decimal tax { get; set; }
        public int quantity { get; set; }
    }
}
