using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Service.CreditHandler;
using Service.Session;
using System.Windows.Input;

namespace Ui.Kiosk
{
    public class UserAccountViewModel : ObservableObject
    {
        public bool isFirstCheckIn;
        public ICommand ViewLoadedCommand { get; }

        private AccountInfo account;
        public AccountInfo Account { get { return account; } set { SetProperty(ref account, value); } }

        /// <summary>
        /// Shows the account of the stored value activity's last call (the log in or registration)
        /// </summary>
        public UserAccountViewModel(ISessionService sessionService)
        {
            // Read on every load rather than once here. A null Transaction leaves Account null.
            ViewLoadedCommand = new RelayCommand(() => Account = sessionService.GetActivity<IStoredValueActivity>(true).Transaction?.StoredValueInfo);
        }
    }
}
