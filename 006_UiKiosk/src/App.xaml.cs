using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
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
using Service.Middleware;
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

        private const int EQUIPMENT_TYPE_ID = 1;   // the kiosk's equipment type at the back office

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
            services.AddSingleton<IMiddlewareService>(x => new MiddlewareService(x.GetRequiredService<IDeviceService>(), x.GetRequiredService<ITemperatureMonitorService>(),
                x.GetRequiredService<ICreditHandlerService>(), x.GetRequiredService<IConfigurationService>(), x.GetRequiredService<IEquipmentRepository>(), EQUIPMENT_TYPE_ID) { httpClient = new HttpClient() });
            Services = services.BuildServiceProvider();

            var creditHandlerService = Services.GetRequiredService<ICreditHandlerService>();
            creditHandlerService.SetCreditHandlerClient(CreditHandlerClient.Factory(Services.GetRequiredService<IDeviceService>(), creditHandlerService, Services.GetRequiredService<IConfigurationService>()));

            Services.GetRequiredService<UcbMonitorService>().Start();
            Services.GetRequiredService<ITemperatureMonitorService>().Start();
            creditHandlerService.Start();

            // the back office asks for a restart of the machine (Reboot) or of the program (SoftReboot, as after provisioning)
            var middlewareService = Services.GetRequiredService<IMiddlewareService>();
            middlewareService.Reboot += (s, e) => Process.Start("shutdown", "/r /t 0");
            middlewareService.SoftReboot += (s, e) => Dispatcher.Invoke(() => { Process.Start(Environment.ProcessPath); Shutdown(); });
            middlewareService.Start();

            new MainWindow().Show();
        }
    }
}
