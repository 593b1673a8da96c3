/*
 * Binds the admin configuration view to its view model from the app's service container and limits
 * the age restriction PIN box to digits.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using Ui.Common;

namespace Ui.Kiosk
{
    /// <summary>
    /// Interaction logic for AdminConfigurationControl.xaml
    /// </summary>
    public partial class AdminConfigurationControl : UserControl
    {
        public AdminConfigurationControl()
        {
            InitializeComponent();
            this.DataContext = App.Current.Services.GetService<AdminConfigurationViewModel>();
        }

        private void PinTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"[^0-9]+");
            // A non-digit anywhere marks the input handled, so "5" goes through and "5a" is
            // dropped.
            e.Handled = regex.IsMatch(e.Text);
            AgeRestrictionPin.MaxLength = 4;
        }
    }
}
