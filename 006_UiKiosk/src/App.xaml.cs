using System;
using System.IO;
using System.Windows;
using DataModel.Repositories;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Service.Configuration;
using Service.CreditHandler;
using Service.Device;
using Service.Language;
using Service.Session;
using Service.ShoppingCart;
using Service.TemperatureMonitor;
using Service.UCBMonitor;
using Service.UcbMonitor;

namespace Ui.Kiosk
{
    /// <summary>
    /// The start: joins the services, starts them and shows the main window
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public new static App Current => (App)Application.Current;

        public IServiceProvider Services { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            logger.Info("Kiosk starting");

            var services = new ServiceCollection();
            services.AddSingleton<IEquipmentRepository>(new EquipmentRepository(Path.Combine(AppContext.BaseDirectory, "kiosk.db")));
            services.AddSingleton<IConfigurationService>(x => new ConfigurationService(Path.Combine(AppContext.BaseDirectory, "settings.json"), x.GetRequiredService<IEquipmentRepository>()));
            services.AddSingleton<IDeviceService, DeviceService>();
            services.AddSingleton<UcbMonitorService>();
            services.AddSingleton<IUcbMonitorService>(x => x.GetRequiredService<UcbMonitorService>());
            services.AddSingleton<TemperatureMonitorService>();
            services.AddSingleton<ITemperatureMonitorService>(x => x.GetRequiredService<TemperatureMonitorService>());
            services.AddSingleton<CreditHandlerService>();
            services.AddSingleton<ICreditHandlerService>(x => x.GetRequiredService<CreditHandlerService>());
            services.AddSingleton<IShoppingCartService, ShoppingCartService>();
            services.AddSingleton<ISessionService, SessionService>();
            services.AddTransient<IShoppingActivity, ShoppingActivity>();
            services.AddTransient<ICheckoutActivity, CheckoutActivity>();
            services.AddTransient<IStoredValueActivity, StoredValueActivity>();
            services.AddSingleton<ILanguageService>(new LanguageService(Path.Combine(AppContext.BaseDirectory, "strings.json")));
            Services = services.BuildServiceProvider();

            // the mock client until the clients behind CreditHandlerClient.Factory come into the build
            var creditHandlerService = Services.GetRequiredService<ICreditHandlerService>();
            creditHandlerService.SetCreditHandlerClient(new MockCreditHandlerClient(Services.GetRequiredService<IDeviceService>().GetDevice<IMagneticStripeReader>(), creditHandlerService));

            Services.GetRequiredService<UcbMonitorService>().Start();
            Services.GetRequiredService<ITemperatureMonitorService>().Start();
            creditHandlerService.Start();

            new MainWindow().Show();
        }
    }
}
