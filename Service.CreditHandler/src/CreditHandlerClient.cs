/*
 * Builds the card-payment client chosen by the CREDITHANDLER_CLIENT setting. The setting is read
 * twice: once as text for logging and once as an enum for the switch. Each case fetches the device
 * it needs from the device service and passes on the shared credit-handler and configuration
 * services. Several cases also wrap their own newly built Heartland instance, and Demo wraps a
 * VeCashCard that in turn wraps one. An unrecognized value falls back to a mock client and reports
 * a failure.
 */
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;

namespace Service.CreditHandler
{
    public static class CreditHandlerClient
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string serviceName = "CreditHandler";
        /// <summary>
        /// Each call builds a new client object, along with any Heartland or VeCashCard it wraps,
        /// so two calls never share a client. The only state kept on the class is the logger.
        /// </summary>
        public static ICreditHandlerClient Factory(IDeviceService deviceService, ICreditHandlerService creditHandlerService, IConfigurationService configurationService)
        {
            ICreditHandlerClient client = null;
            // The raw text is read only so that the log and the failure message can show exactly
            // what was configured, including a value the enum lookup below did not recognize.
            string clientName = configurationService.GetValue(SettingNames.CREDITHANDLER_CLIENT);
            logger.Info($"CreditHandler client loading config, selecting client {clientName}");
            switch (configurationService.GetValue<creditHandlerClientTypes>(SettingNames.CREDITHANDLER_CLIENT))
            {
                case (creditHandlerClientTypes.Castles):
                    client = new Swipe(deviceService.GetDevice<ICastlesTerminal>(), creditHandlerService, configurationService);
                    break;
                case (creditHandlerClientTypes.USAT):
                    client = new USAT(deviceService.GetDevice<IMagneticStripeReader>(), creditHandlerService, configurationService);
                    break;
                case (creditHandlerClientTypes.Heartland):
                    client = new Heartland(configurationService, creditHandlerService);
                    break;
                case (creditHandlerClientTypes.CastlesPay):
                    // CastlesPay, OneCard, VeCashCard and MoreHeartland each get their own
                    // Heartland object, built from the same configuration and credit-handler
                    // service.
                    client = new CastlesPay(deviceService.GetDevice<ICastlesTerminal>(), creditHandlerService, new Heartland(configurationService, creditHandlerService), configurationService);
                    break;
                case (creditHandlerClientTypes.OneCard):
                    client = new OneCard(creditHandlerService, new Heartland(configurationService, creditHandlerService), configurationService);
                    break;
                case (creditHandlerClientTypes.Demo):
                    // Demo uses two layers of wrapping: Demo wraps a VeCashCard, which wraps a
                    // Heartland. Each layer gets the same credit-handler and configuration
                    // services.
                    client = new Demo(creditHandlerService, configurationService, new VeCashCard(creditHandlerService, new Heartland(configurationService, creditHandlerService), configurationService));
                    break;
                case (creditHandlerClientTypes.Nayax):
                    client = new Nayax(deviceService.GetDevice<INayaxTerminal>(), creditHandlerService, configurationService);
                    break;
                case (creditHandlerClientTypes.VeCashCard):
                    client = new VeCashCard(creditHandlerService, new Heartland(configurationService, creditHandlerService), configurationService);
                    break;
                case (creditHandlerClientTypes.MoreHeartland):
                    client = new MoreHeartland(deviceService.GetDevice<IMagneticStripeReader>(), creditHandlerService, configurationService, new Heartland(configurationService, creditHandlerService));
                    break;
                default:
                    // default to mock
                    client = new MockCreditHandlerClient(deviceService.GetDevice<IMagneticStripeReader>(), creditHandlerService);
                    // The logged text is the string returned by OnClientFailure, so the failure is
                    // reported to the credit-handler service and written to the log in one step.
                    logger.Error(creditHandlerService.OnClientFailure("CreditHandler ConfigFailure - Configuration unrecognized " + clientName));
                    break;
            }

            // Each branch, including default, assigns a new instance, so this returns a client
            // unless a constructor or device lookup throws.
            return client;
        }
    }
}
