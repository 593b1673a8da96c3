using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Service.CreditHandler;
using Service.Language;
using System.Windows.Input;

namespace Ui.Kiosk
{
    public class StoredValueExistingAccountViewModel : ObservableObject
    {
        private readonly ICreditHandlerService creditHandlerService;
        private readonly ILanguageService languageService;
        public ICommand AddCardCommand { get; }
        public string PinEntry { get; set; }

        private TransactionData transaction;
        /// <summary>
        /// The registration refused for an existing holder (its e-mail or phone, the new card in StoredValueInfo.Barcode); set again after a wrong PIN
        /// </summary>
        public TransactionData Transaction
        {
            get { return transaction; }
            set
            {
                SetProperty(ref transaction, value);
                // The wrong-PIN text is recomputed on every assignment from the client's last
                // result: a "403" shows the error, while any other result or a client that is not
                // VeCashCard clears it.
                PinErrorText = creditHandlerService.Client is VeCashCard veCashCard && veCashCard.ResultMessage == "403" ? languageService.GetValue("PIN_WRONG_ENTERED") : null;
            }
        }

        private string pinErrorText;
        public string PinErrorText { get { return pinErrorText; } set { SetProperty(ref pinErrorText, value); } }

        public StoredValueExistingAccountViewModel(ICreditHandlerService creditHandlerService, ILanguageService lngSvc)
        {
            this.creditHandlerService = creditHandlerService;
            languageService = lngSvc;
            AddCardCommand = new RelayCommand(AddCard);
        }

        /// <summary>
        /// Starts the stored value processing that adds the new card to the holder's account, with the holder's PIN
        /// </summary>
        private void AddCard()
        {
            // Transaction must be set before this command runs. The PIN is copied into the account
            // first because Start passes this same AccountInfo on to the processing view model.
            Transaction.StoredValueInfo.PinNumber = PinEntry;
            StoredValueManageProcessingControl.Start(Transaction.StoredValueInfo, false);
        }
    }
}
