using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;


namespace Ui.Kiosk
{
    /// <summary>
    /// Interaction logic for AdminMainMenuControl.xaml
    /// </summary>
    public partial class AdminMainMenuControl : UserControl
    {
        /// <summary>
        /// Main Admin Menu Constructor
        /// </summary>
        public AdminMainMenuControl()
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so this view model replaces any DataContext set
            // in the XAML.
            DataContext = App.Current.Services.GetService<AdminMainMenuViewModel>();
        }
    }
}
