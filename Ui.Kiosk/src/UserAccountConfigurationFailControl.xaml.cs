/*
 * A failure screen with no view model or logic beyond loading its markup.
 */
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class UserAccountConfigurationFailControl : UserControl
    {
        public UserAccountConfigurationFailControl()
        {
            InitializeComponent();
        }
    }
}
