/*
 * Binds to the single DialogMessageViewModel, so whatever sets DialogMessage on it shows here.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class DialogMessageControl : UserControl
    {
        public DialogMessageControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<DialogMessageViewModel>();
        }
    }
}
