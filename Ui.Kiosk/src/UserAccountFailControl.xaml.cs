/*
 * A failure screen that only loads its markup.
 */
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class UserAccountFailControl : UserControl
    {
        public UserAccountFailControl()
        {
            InitializeComponent();
        }
    }
}
