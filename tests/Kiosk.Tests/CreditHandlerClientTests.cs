/*
 * Checks that CreditHandlerClient.Factory returns the client class each CREDITHANDLER_CLIENT value
 * names, including "Castles" giving Swipe. An unrecognised name ("Paypal") is expected to give
 * MockCreditHandlerClient and raise a ClientFailure that names the value.
 */
using System;
using System.Collections.Generic;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// CreditHandlerClient.Factory, as App calls it: the client CREDITHANDLER_CLIENT names
    /// </summary>
    public class CreditHandlerClientTests
    {
        [Theory]
        [InlineData("Castles", typeof(Swipe))]
        [InlineData("USAT", typeof(USAT))]
        [InlineData("Heartland", typeof(Heartland))]
        [InlineData("CastlesPay", typeof(CastlesPay))]
        [InlineData("OneCard", typeof(OneCard))]
        [InlineData("Demo", typeof(Demo))]
        [InlineData("Nayax", typeof(Nayax))]
        [InlineData("VeCashCard", typeof(VeCashCard))]
        [InlineData("MoreHeartland", typeof(MoreHeartland))]
        [InlineData("Paypal", typeof(MockCreditHandlerClient))]
        public void Factory_GivesTheClientTheSettingNames_AnUnknownOneGivesTheMockAndAClientFailure(string setting, Type client)
        {
            using (var kiosk = new TestKiosk((SettingNames.CREDITHANDLER_CLIENT, setting), (SettingNames.DEVICES_ATTACHED, "UPT1000,IngenicoUC285,NayaxTerminal")))
            {
                var service = new CreditHandlerService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
                var failures = new List<string>();
                // The handler is attached before Factory runs, because the failure for an unknown
                // name is expected during that call.
                service.ClientFailure += (s, e) => failures.Add(e);
                Assert.IsType(client, CreditHandlerClient.Factory(kiosk.Devices, service, kiosk.Configuration));
                // This equality also requires that no such failure is raised for the recognised
                // names.
                Assert.Equal(client == typeof(MockCreditHandlerClient), failures.Exists(x => x.Contains("Configuration unrecognized Paypal")));
            }
        }
    }
}
