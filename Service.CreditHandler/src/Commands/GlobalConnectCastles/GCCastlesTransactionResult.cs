/*
 * Result codes 1 to 5 and 9; only SUCCESS lets GetSettingsCommand parse setting records.
 */
namespace Service.CreditHandler.Commands.GlobalConnectCastles
{
    public enum GCCastlesTransactionResult
    {
        SUCCESS = 1,
        DECLINED = 2,
        CANCELLED = 3,
        OFFLINE = 4,
        HEARTBEAT = 5,
        ERROR = 9
    }
}
