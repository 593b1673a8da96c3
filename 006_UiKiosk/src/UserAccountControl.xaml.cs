using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class UserAccountControl : UserControl
    {
        public UserAccountControl()
        {
            InitializeComponent();
        }
    }
}
