using DataModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Service.ShoppingCart
{
    /// <summary>
    /// The products in the cart, one entry each time one is added
    /// </summary>
    public class ShoppingCartService : IShoppingCartService
    {
        #region Public Properties
        public ObservableCollection<Product> ShoppingCart { get; } = new ObservableCollection<Product>();

        public string ProductName => ShoppingCart.LastOrDefault()?.Name;
        #endregion

        #region Public Methods
        public List<Product> GetShoppingCart()
        {
            return ShoppingCart.ToList();
        }
        #endregion
    }
}
