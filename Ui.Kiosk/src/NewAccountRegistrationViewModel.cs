/*
 * Keeps the registration form's entries, and its register command passes them to the stored value
 * processing dialog as a Register transaction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Service.CreditHandler;
using System.Windows.Input;

namespace Ui.Kiosk
{
    public class NewAccountRegistrationViewModel : ObservableObject
    {
        public ICommand RegisterCommand { get; }
        private string barcodeNumber;
        /// <summary>
        /// Only the barcode raises change notifications, so only it updates the view when set from
        /// code; the other entries are read when the command runs.
        /// </summary>
        public string BarcodeNumber { get { return barcodeNumber; } set { SetProperty(ref barcodeNumber, value); } }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string PinNumber { get; set; }

        public NewAccountRegistrationViewModel()
        {
            RegisterCommand = new RelayCommand(Register);
        }

        /// <summary>
        /// Starts the stored value processing with a registration of the details entered
        /// </summary>
        private void Register()
        {
            // The checkout flag is always false here, and Start also copies the barcode to the
            // transaction's Barcode.
            StoredValueManageProcessingControl.Start(new AccountInfo
            {
                Barcode = BarcodeNumber,
                Email = Email,
                PhoneNumber = PhoneNumber,
                PinNumber = PinNumber,
                StoredValueTransactionType = StoredValueTransactionType.Register
            }, false);
        }
    }
}
