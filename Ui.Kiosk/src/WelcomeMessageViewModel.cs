using CommunityToolkit.Mvvm.ComponentModel;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Middleware;
using Service.ShoppingCart;
using System;
using System.Windows.Threading;

namespace Ui.Kiosk
{
    /// <summary>
    /// The main window's welcome section: the number of items in the cart, and while the kiosk waits to be provisioned the
    /// activation code the back office activates it by
    /// </summary>
    public class WelcomeMessageViewModel : ObservableObject
    {
        private readonly IShoppingCartService shoppingCartService;

        private int cartItems;
        public int CartItems { get { return cartItems; } set { SetProperty(ref cartItems, value); } }

        private string activationCode;
        public string ActivationCode { get { return activationCode; } set { SetProperty(ref activationCode, value); } }

        public WelcomeMessageViewModel(IShoppingCartService shoppingCartService, IMiddlewareService middlewareService, IConfigurationService configurationService)
        {
            this.shoppingCartService = shoppingCartService;
            // The count is recomputed from the cart on every change rather than kept by adding and
            // removing.
            shoppingCartService.ShoppingCart.CollectionChanged += (s, e) => ShoppingCartItems();
            // Only a kiosk with no middleware API key polls for the activation code, once a
            // second. The key is checked only at construction.
            if (string.IsNullOrEmpty(configurationService.GetValue(SettingNames.MIDDLEWARE_MIDDLEWAREAPIKEY)))
            {
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                timer.Tick += (s, e) => ActivationCode = middlewareService.ActivationCode;
                timer.Start();
            }
        }

        public void ShoppingCartItems()
        {
            CartItems = shoppingCartService.ShoppingCart.Count;
        }
    }
}
