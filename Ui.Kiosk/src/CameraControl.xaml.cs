/*
 * Binds the camera view to a view model resolved from the app's service container.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;


namespace Ui.Kiosk
{
    public partial class CameraControl : UserControl
    {
        public CameraControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<CameraViewModel>();
        }
    }
}
