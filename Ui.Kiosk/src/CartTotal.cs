/*
 * Holds a named total whose amount stays null until a value is assigned.
 */
namespace Ui.Kiosk
{
    public class CartTotal
    {
        public string Name { get; set; }
        public decimal? Amount { get; set; }

        public CartTotal()
        {
            Name = string.Empty;
            Amount = null;
        }
    }
}
