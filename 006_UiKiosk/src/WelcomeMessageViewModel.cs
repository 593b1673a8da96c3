using CommunityToolkit.Mvvm.ComponentModel;
using Service.ShoppingCart;

namespace Ui.Kiosk
{
    /// <summary>
    /// The main window's welcome section: the number of items in the cart
    /// </summary>
    public class WelcomeMessageViewModel : ObservableObject
    {
        private readonly IShoppingCartService shoppingCartService;

        private int cartItems;
        public int CartItems { get { return cartItems; } set { SetProperty(ref cartItems, value); } }

        public WelcomeMessageViewModel(IShoppingCartService shoppingCartService)
        {
            this.shoppingCartService = shoppingCartService;
            shoppingCartService.ShoppingCart.CollectionChanged += (s, e) => ShoppingCartItems();
        }

        public void ShoppingCartItems()
        {
            CartItems = shoppingCartService.ShoppingCart.Count;
        }
    }
}
