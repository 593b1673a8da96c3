/*
 * Checks that Configuration returns the settings given to TestKiosk converted to the type of the
 * default passed to GetValue, and that it falls back to that default for missing or unconvertible
 * values. It also checks that values saved with SaveToDB replace the file's values once the kiosk
 * restarts. Each test disposes its own kiosk through the using declaration.
 */
using Service.Configuration.Enums;
using Xunit;

namespace Kiosk.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void FileValuesAreReadWithTheirTypeAndFallBackToTheDefault()
        {
            using var kiosk = new TestKiosk((SettingNames.CREDITHANDLER_OFFLINESALES, "true"), (SettingNames.CREDITHANDLER_MAXLIFETIME, "12"),
                (SettingNames.SHOPPINGCART_MAXAMOUNT, "25.50"), (SettingNames.CREDITHANDLER_CLIENT, "Demo"), (SettingNames.TEMPMONITOR_1_OFFSET, "1.5"));
            var config = kiosk.Configuration;
            // The type of each GetValue call is inferred from its default, so "true" reads as
            // bool, "12" as int and "25.50" as decimal.
            Assert.True(config.GetValue(SettingNames.CREDITHANDLER_OFFLINESALES, false));
            Assert.Equal(12, config.GetValue(SettingNames.CREDITHANDLER_MAXLIFETIME, 0));
            Assert.Equal(25.50M, config.GetValue(SettingNames.SHOPPINGCART_MAXAMOUNT, 0.0M));
            Assert.Equal(creditHandlerClientTypes.Demo, config.GetValue<creditHandlerClientTypes>(SettingNames.CREDITHANDLER_CLIENT));
            // No retry interval is given to the kiosk, so the passed default of 300 comes back.
            Assert.Equal(300, config.GetValue(SettingNames.CREDITHANDLER_RETRYINTERVALSECONDS, 300));
            // The default literal 0 makes this an int read, and "1.5" is not a whole number, so
            // the test expects the default rather than a truncated 1.
            Assert.Equal(0, config.GetValue(SettingNames.TEMPMONITOR_1_OFFSET, 0));
            // The overload without a default is expected to give an empty string for a setting
            // that was never provided.
            Assert.Equal(string.Empty, config.GetValue(SettingNames.NAME));
        }

        [Fact]
        public void AValueSavedToTheDatabaseWinsOverTheFileAfterARestart()
        {
            using var kiosk = new TestKiosk((SettingNames.NAME, "KIOSK-1"), (SettingNames.CREDITHANDLER_CLIENT, "Mock"));
            // "Mock" is expected to map to the enum member whose value is 0.
            Assert.Equal(0, (int)kiosk.Configuration.GetValue<creditHandlerClientTypes>(SettingNames.CREDITHANDLER_CLIENT));
            kiosk.Configuration.SaveToDB(SettingNames.NAME, "KIOSK-2");
            kiosk.Configuration.SaveToDB(SettingNames.CREDITHANDLER_CLIENT, "VeCashCard", true, false);
            kiosk.Restart();
            Assert.Equal("KIOSK-2", kiosk.Configuration.GetValue(SettingNames.NAME));
            // Both values come from the database after Restart, even though the file still holds
            // "KIOSK-1" and "Mock".
            Assert.Equal(creditHandlerClientTypes.VeCashCard, kiosk.Configuration.GetValue<creditHandlerClientTypes>(SettingNames.CREDITHANDLER_CLIENT));
        }
    }
}
