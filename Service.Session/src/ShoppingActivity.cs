using DataModel;
using Service.ShoppingCart;

namespace Service.Session
{
    public class ShoppingActivity : IShoppingActivity
    {
        private readonly IShoppingCartService shoppingCartService;

        public ShoppingActivity(IShoppingCartService shoppingCartService)
        {
            this.shoppingCartService = shoppingCartService;
        }

        /// <summary>
        /// Puts the product into the cart, once unless a quantity is given
        /// </summary>
        public void AddItem(Product product, int? quantity)
        {
            for (var i = 0; i < (quantity ?? 1); i++)
            {
                shoppingCartService.ShoppingCart.Add(product);
            }
        }
    }
}
