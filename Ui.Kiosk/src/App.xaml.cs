/*
 * OnStartup builds the dependency container, hands the credit handler its client, and starts the
 * monitors, the credit handler and the back-office link. It then shows the main window. Every
 * other part reaches services through App.Current.Services, so nothing may resolve from it before
 * OnStartup has set it. Singletons are shared for the whole run. Transient activities are new on
 * each resolve, and SessionService keeps one of each per session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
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
using Ui.Common;

namespace Ui.Kiosk
{
    /// <summary>
    /// The start: joins the services, starts them and shows the main window
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const int EQUIPMENT_TYPE_ID = 1;   // the kiosk's equipment type at the back office

        /// <summary>
        /// Hides Application.Current behind a typed cast, so screens can reach Services and
        /// MediaPlayer without casting.
        /// </summary>
        public new static App Current => (App)Application.Current;

        /// <summary>
        /// Null until OnStartup builds the provider, and set only there.
        /// </summary>
        public IServiceProvider Services { get; private set; }

        public MediaPlayer MediaPlayer { get; } = new MediaPlayer();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            logger.Info("Kiosk starting");

            var services = new ServiceCollection();
            // Created eagerly with the database file beside the executable, so every consumer
            // shares this one instance.
            services.AddSingleton<IEquipmentRepository>(new EquipmentRepository(Path.Combine(AppContext.BaseDirectory, "kiosk.db")));
            // A factory, so the configuration service gets the same repository singleton from the
            // container.
            services.AddSingleton<IConfigurationService>(x => new ConfigurationService(Path.Combine(AppContext.BaseDirectory, "settings.json"), x.GetRequiredService<IEquipmentRepository>()));
            services.AddSingleton<IDeviceService, DeviceService>();
            // Registered by its class rather than an interface, so it must be resolved as
            // UcbMonitorService, as it is further down.
            services.AddSingleton<UcbMonitorService>();
            services.AddSingleton<ITemperatureMonitorService, TemperatureMonitorService>();
            services.AddSingleton<ICreditHandlerService, CreditHandlerService>();
            services.AddSingleton<IShoppingCartService, ShoppingCartService>();
            services.AddSingleton<ISessionService, SessionService>();
            // Transient, so each resolve gives a new instance. SessionService.GetActivity caches
            // one per type until ResetActivities clears them, and that is what gives each session
            // fresh activities.
            services.AddTransient<IShoppingActivity, ShoppingActivity>();
            services.AddTransient<ICheckoutActivity, CheckoutActivity>();
            services.AddTransient<IStoredValueActivity, StoredValueActivity>();
            services.AddSingleton<ILanguageService>(new LanguageService(Path.Combine(AppContext.BaseDirectory, "strings.json")));
            // Built by hand to pass the fixed equipment type and to set httpClient, which the
            // constructor does not take.
            services.AddSingleton<IMiddlewareService>(x => new MiddlewareService(x.GetRequiredService<IDeviceService>(), x.GetRequiredService<ITemperatureMonitorService>(),
                x.GetRequiredService<ICreditHandlerService>(), x.GetRequiredService<IConfigurationService>(), x.GetRequiredService<IEquipmentRepository>(), EQUIPMENT_TYPE_ID) { httpClient = new HttpClient() });
            // the view models: the ones other screens hand state to are one each
            services.AddSingleton<KeyboardViewModel>();
            services.AddSingleton<WelcomeMessageViewModel>();
            services.AddSingleton<ProductSearchViewModel>();
            services.AddSingleton<ShowSnapshotViewModel>();
            services.AddSingleton<ReceiptEmailSentSuccessfullyViewModel>();
            services.AddSingleton<ReceiptEmailValidationFailedViewModel>();
            services.AddSingleton<StoredValueManageProcessingViewModel>();
            services.AddSingleton<LogInAccountViewModel>();
            services.AddSingleton<NewAccountRegistrationViewModel>();
            services.AddSingleton<UserAccountViewModel>();
            services.AddSingleton<StoredValueExistingAccountViewModel>();
            services.AddSingleton<CheckoutProcessingStoredValueViewModel>();
            services.AddSingleton<DialogMessageViewModel>();
            // Transient screens get a new view model each time, so none of their state survives
            // between showings.
            services.AddTransient<CameraViewModel>();
            services.AddTransient<AdminConfigurationViewModel>();
            services.AddTransient<AdminLogInViewModel>();
            services.AddTransient<AdminLogOutViewModel>();
            services.AddTransient<AdminMainMenuViewModel>();
            services.AddTransient<AdminDeviceTestsViewModel>();
            services.AddTransient<AdminSendTestsReportViewModel>();
            services.AddTransient<CashCheckoutViewModel>();
            services.AddTransient<CheckoutFailureInsufficientFundsViewModel>();
            // Registrations must all come before this line; the built provider does not see later
            // changes to the collection.
            Services = services.BuildServiceProvider();

            var creditHandlerService = Services.GetRequiredService<ICreditHandlerService>();
            // The client is built from the credit handler service itself, so it is handed in here
            // after the container exists rather than injected.
            creditHandlerService.SetCreditHandlerClient(CreditHandlerClient.Factory(Services.GetRequiredService<IDeviceService>(), creditHandlerService, Services.GetRequiredService<IConfigurationService>()));

            Services.GetRequiredService<UcbMonitorService>().Start();
            Services.GetRequiredService<ITemperatureMonitorService>().Start();
            // Started only after SetCreditHandlerClient, so the client is already in place.
            creditHandlerService.Start();

            // the back office asks for a restart of the machine (Reboot) or of the program (SoftReboot, as after provisioning)
            var middlewareService = Services.GetRequiredService<IMiddlewareService>();
            // Restarts Windows at once, with shutdown /r and a zero delay.
            middlewareService.Reboot += (s, e) => Process.Start("shutdown", "/r /t 0");
            // Runs on the UI thread because Application.Shutdown must be called from the thread
            // that owns the application; a new copy of the program is started before this one
            // shuts down.
            middlewareService.SoftReboot += (s, e) => Dispatcher.Invoke(() => { Process.Start(Environment.ProcessPath); Shutdown(); });
            // The handlers are attached before Start, so a restart request raised once it runs
            // finds them.
            middlewareService.Start();

            // Shown last, after the services are running.
            new MainWindow().Show();
        }
    }
}
