// The Castles Pay client's body (ctor (ICastlesTerminal, ICreditHandlerService, Heartland, IConfigurationService),
// RebootTerminal, the ICreditHandlerClient members) comes in with the Castles issue.
namespace Service.CreditHandler
{
    public class CastlesPay
    {
        public void RebootTerminal() { }
    }
}
