/*
 * Binds the cash checkout view to a view model resolved from the app's service container.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class CashCheckoutControl : UserControl
    {
        public CashCheckoutControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<CashCheckoutViewModel>();
        }
    }
}
