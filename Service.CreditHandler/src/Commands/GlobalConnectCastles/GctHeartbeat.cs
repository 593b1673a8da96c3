/*
 * Heartbeat states coded as single-byte values 0x31 to 0x34.
 */
namespace Service.CreditHandler.Commands.GlobalConnectCastles
{
    public enum GctHeartbeat
    {
        OFFLINE = 0x31,
        PENDING = 0x32,
        RECEPTION = 0x33,
        IPADDRESS = 0x34
    }
}
