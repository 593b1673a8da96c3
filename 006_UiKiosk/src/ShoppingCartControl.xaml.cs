using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Service.Language;
using Service.ShoppingCart;
using System.Windows;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    /// <summary>
    /// The cart: the products added, the way to the product search and to paying with an account
    /// </summary>
    public partial class ShoppingCartControl : UserControl
    {
        public ShoppingCartControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<IShoppingCartService>();
            SearchButton.Content = App.Current.Services.GetService<ILanguageService>().GetValue("SEARCH");
            Loaded += (s, e) => WeakReferenceMessenger.Default.Send(new WelcomeSectionMessage { HeaderOnTheTop = "", HeaderOnTheBottom = "", CartVisibility = Visibility.Visible });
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
    }
}
