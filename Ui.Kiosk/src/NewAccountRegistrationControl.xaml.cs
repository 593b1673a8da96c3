/*
 * The registration dialog that the hot button opens; it binds to the provider's registration view
 * model.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class NewAccountRegistrationControl : UserControl
    {
        public NewAccountRegistrationControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<NewAccountRegistrationViewModel>();
        }
    }
}
