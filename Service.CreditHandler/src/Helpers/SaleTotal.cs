/*
 * Holds a sale's grand total and its summed item quantity, as GetSaleTotal fills them.
 */
namespace Service.CreditHandler.Helpers
{
    public class SaleTotal
    {
        public decimal Total { get; set; }
        public int TotalItems { get; set; }
    }
}
