using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Service.Language;
using Service.ShoppingCart;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    /// <summary>
    /// The cart: the products added with the totals a checkout charges, the way to the product search, to paying with an account
    /// and to cancelling the sale
    /// </summary>
    public partial class ShoppingCartControl : UserControl
    {
        private readonly IShoppingCartService shoppingCartService;

        public ShoppingCartControl()
        {
            InitializeComponent();
            shoppingCartService = App.Current.Services.GetService<IShoppingCartService>();
            DataContext = shoppingCartService;
            var languageService = App.Current.Services.GetService<ILanguageService>();
            SearchButton.Content = languageService.GetValue("SEARCH");
            CancelButton.Content = languageService.GetValue("CANCEL");
            Loaded += (s, e) =>
            {
                // Shows the cart summary and clears the headers the search screen set.
                WeakReferenceMessenger.Default.Send(new WelcomeSectionMessage { HeaderOnTheTop = "", HeaderOnTheBottom = "", CartVisibility = Visibility.Visible });
                // Removed on Unloaded. MainWindow creates a new control on each switch, and a
                // replaced one must stop handling cart changes.
                shoppingCartService.ShoppingCart.CollectionChanged += ShoppingCart_CollectionChanged;
                // Refreshed on load too, since the cart may have changed while another screen was
                // shown.
                ShowTotals();
            };
            Unloaded += (s, e) => shoppingCartService.ShoppingCart.CollectionChanged -= ShoppingCart_CollectionChanged;
        }

        private void ShoppingCart_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShowTotals();
        }

        /// <summary>
        /// The subtotal, the tax and the total, as a checkout of the cart charges them
        /// </summary>
        private void ShowTotals()
        {
            // The subtotal is derived as total minus tax, e.g. a 10.80 total with 0.80 tax shows
            // 10.00.
            var sale = shoppingCartService.GetShoppingCart().ToSale();
            var tax = sale.GetTax();
            Totals.ItemsSource = new[]
            {
                new CartTotal { Name = "Subtotal", Amount = sale.GrandTotal - tax },
                new CartTotal { Name = "Tax", Amount = tax },
                new CartTotal { Name = "Total", Amount = sale.GrandTotal }
            };
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            WeakReferenceMessenger.Default.Send(new HotButtonsVisible { Visible = false, Notification = "HotButtonsVisible" });
            WeakReferenceMessenger.Default.Send(new SwitchCurrentContentViewMessage { UserControlType = typeof(ProductSearchControl), Notification = "SwitchCurrentViewContent" });
        }

        private void Pay_Click(object sender, RoutedEventArgs e)
        {
            LogInAccountControl.Open(true);
        }

        /// <summary>
        /// Cancels the sale in the cart: the transaction-cancelled dialog stores it, and its OK ends the session
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // An empty cart has nothing to cancel, so the button then does nothing.
            if (shoppingCartService.ShoppingCart.Any())
            {
                // The shared view model is filled before the message, because MainWindow creates
                // the dialog's control only on receiving it.
                var viewModel = App.Current.Services.GetService<ShowSnapshotViewModel>();
                viewModel.CancelledSale = shoppingCartService.GetShoppingCart().ToSale();
                viewModel.SnapshotGuid = string.Empty;
                WeakReferenceMessenger.Default.Send(new DialogWindowMessage { UserControlType = typeof(ShowSnapshotControl), Notification = "ShowSnapshot" });
            }
        }
    }
}
