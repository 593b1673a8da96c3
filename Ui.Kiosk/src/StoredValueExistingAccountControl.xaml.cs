/*
 * Dialog for adding a new card to an existing holder's account; it binds to the provider's
 * StoredValueExistingAccountViewModel.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class StoredValueExistingAccountControl : UserControl
    {
        public StoredValueExistingAccountControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<StoredValueExistingAccountViewModel>();
        }
    }
}
