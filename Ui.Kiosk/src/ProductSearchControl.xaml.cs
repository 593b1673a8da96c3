using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace Ui.Kiosk
{
    public partial class ProductSearchControl : UserControl
    {
        public ProductSearchControl()
        {
            InitializeComponent();
            var viewModel = App.Current.Services.GetService<ProductSearchViewModel>();
            DataContext = viewModel;
            // The view model subscribes on Loaded and unsubscribes on Unloaded, so its
            // subscriptions live only while this view is shown.
            Loaded += (s, e) => viewModel.ViewLoadedCommand.Execute(null);
            // the results panel is the view model's: let go of it so that the next view can show it
            Unloaded += (s, e) => { viewModel.ViewUnloadedCommand.Execute(null); Results.Content = null; };
        }
    }
}
