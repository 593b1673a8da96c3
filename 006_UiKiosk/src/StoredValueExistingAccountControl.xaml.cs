using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class StoredValueExistingAccountControl : UserControl
    {
        public StoredValueExistingAccountControl()
        {
            InitializeComponent();
        }
    }
}
