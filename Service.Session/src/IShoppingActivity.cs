/*
 * Adds a product to the cart, optionally several times.
 */
using DataModel;

namespace Service.Session
{
    public interface IShoppingActivity
    {
        void AddItem(Product product, int? quantity);
    }
}
