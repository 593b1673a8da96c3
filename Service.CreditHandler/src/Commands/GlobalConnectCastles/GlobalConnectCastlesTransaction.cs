/*
 * Holds the outcome status and identifier of one transaction as a plain data carrier.
 */
namespace Service.CreditHandler.Commands.GlobalConnectCastles
{
    #region

    using NLog;

    #endregion

    public class GlobalConnectCastlesTransaction
    {
        public GCCastlesTransactionResult TransactionResult { get; set; }
        public string TransactionId { get; set; }
    }
}
