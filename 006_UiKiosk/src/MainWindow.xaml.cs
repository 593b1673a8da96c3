using System.Windows;

namespace Ui.Kiosk
{
    /// <summary>
    /// Hosts the current screen
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
