/*
 * The snapshot dialog that the cart's cancel opens. It binds to the provider's
 * ShowSnapshotViewModel, which Cancel_Click fills first, and runs that view model's loaded and
 * unloaded commands.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class ShowSnapshotControl : UserControl
    {
        public ShowSnapshotControl()
        {
            InitializeComponent();
            var viewModel = App.Current.Services.GetService<ShowSnapshotViewModel>();
            DataContext = viewModel;
            Loaded += (s, e) => viewModel.ViewLoadedCommand.Execute(null);
            Unloaded += (s, e) => viewModel.ViewUnloadedCommand.Execute(null);
        }
    }
}
