/*
 * Keeps the log-in dialog's entries and PIN error. Its log-in command passes the e-mail or phone
 * and the PIN to the stored value processing dialog as a log-in, with the checkout flag that
 * LogInAccountControl.Open set beforehand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Service.CreditHandler;
using System.Windows;
using System.Windows.Input;

namespace Ui.Kiosk
{
    public class LogInAccountViewModel : ObservableObject
    {
        /// <summary>
        /// Set by LogInAccountControl.Open before the dialog shows: true from the cart's pay
        /// button, false from the log-in hot button.
        /// </summary>
        public bool isCheckout;
        public ICommand LogInCommand { get; }

        private string pinErrorText;
        public string PinErrorText { get { return pinErrorText; } set { SetProperty(ref pinErrorText, value); } }

        private Visibility pinErrorTextVisibility = Visibility.Collapsed;
        public Visibility PinErrorTextVisibility { get { return pinErrorTextVisibility; } set { SetProperty(ref pinErrorTextVisibility, value); } }

        private string emailOrPhoneNumberEntry;
        public string EmailOrPhoneNumberEntry { get { return emailOrPhoneNumberEntry; } set { SetProperty(ref emailOrPhoneNumberEntry, value); } }

        public string PinEntry { get; set; }

        public LogInAccountViewModel()
        {
            LogInCommand = new RelayCommand(LogIn);
        }

        /// <summary>
        /// Starts the stored value processing with a login on the e-mail or phone and PIN entered
        /// </summary>
        private void LogIn()
        {
            // Example: with isCheckout true the type is LoginWithCheckout and true is passed on;
            // from the log-in hot button it is false, giving a plain Login.
            StoredValueManageProcessingControl.Start(new AccountInfo
            {
                SearchEntry = EmailOrPhoneNumberEntry,
                PinNumber = PinEntry,
                StoredValueTransactionType = isCheckout ? StoredValueTransactionType.LoginWithCheckout : StoredValueTransactionType.Login
            }, isCheckout);
        }
    }
}
