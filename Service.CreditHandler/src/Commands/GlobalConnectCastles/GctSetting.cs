/*
 * Single-byte setting identifiers that GetSettingsCommand appends to its request and matches
 * against each reply record's first byte. Codes run 0x31 to 0x39, then resume at 0x40, skipping
 * 0x3A to 0x3F.
 */
namespace Service.CreditHandler.Commands.GlobalConnectCastles
{
    public enum GctSetting
    {
        SERIALNUMBER = 0x31,
        OFFLINECC = 0x32,
        RETRYINTERVAL = 0x33,
        MAXRETRIES = 0x34,
        PIGGYBACKRETRIES = 0x35,
        ASSETID = 0x36,
        LICENSEID = 0x37,
        SITEID = 0x38,
        DEVICEID = 0x39,
        USERNAME = 0x40,
        PASSWORD = 0x41,
        MACADDRESS = 0x42,
        ICCID = 0x43,
        VERSION = 0x44,
        ENDPOINT = 0x45,
        OPERATORID = 0x46
    }
}
