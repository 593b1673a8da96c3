using CommunityToolkit.Mvvm.ComponentModel;
using Service.CreditHandler;

namespace Ui.Kiosk
{
    public class StoredValueExistingAccountViewModel : ObservableObject
    {
        public TransactionData Transaction { get; set; }
    }
}
