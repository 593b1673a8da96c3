/*
 * The cart as a live observable collection, plus a copied list snapshot of it.
 */
using DataModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Service.ShoppingCart
{
    public interface IShoppingCartService
    {
        ObservableCollection<Product> ShoppingCart { get; }

        List<Product> GetShoppingCart();
    }
}
