/*
 * Binds the send-tests-report view to its view model; GetService returns null when none is
 * registered, leaving the view unbound.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;


namespace Ui.Kiosk
{
    /// <summary>
    /// Admin Send Tests Report View
    /// </summary>
    public partial class AdminSendTestsReportControl : UserControl
    {
        public AdminSendTestsReportControl()
        {
            InitializeComponent();
            DataContext = App.Current.Services.GetService<AdminSendTestsReportViewModel>();
        }
    }
}
