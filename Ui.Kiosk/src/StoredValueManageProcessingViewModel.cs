/*
 * Shows a processing message while a stored-value account request runs, then routes to the next
 * dialog based on the result. On load it fetches the session's stored-value activity and
 * subscribes to its four result events and to dialog-timeout messages. It then starts the request
 * chosen by the StoredValueTransactionType of the transaction that callers place in the public
 * field beforehand. Each result handler runs on the UI dispatcher and picks a follow-up control
 * from the client type, transaction type and error state. It sends that control through the
 * messenger and sets fields on the target view model. Unload removes every subscription and clears
 * transaction and isCheckout.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DataModel.Repositories;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Service.CreditHandler;
using Service.Language;
using Service.Session;
using System.Windows;
using System.Windows.Input;
using DataModel;

namespace Ui.Kiosk
{
    public class StoredValueManageProcessingViewModel : ObservableObject
    {

        string processingMsg;
        ICreditHandlerService creditHandlerService;
        ISessionService sessionService;
        ILanguageService languageService;
        private IStoredValueActivity storedValueActivity;
        private ICheckoutActivity checkoutActivity;
        IEquipmentRepository equipmentRepository;
        /// <summary>
        /// Set by callers. TransactionResult copies a true value into the login view model so a
        /// failed login can lead back to checkout. It is reset to false on unload.
        /// </summary>
        public bool isCheckout;
        /// <summary>
        /// Must be set before the view loads. If it is null, only the generic processing text is
        /// shown and no request starts. It is cleared on unload.
        /// </summary>
        public TransactionData transaction;
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public string ProcessingMsg
        {
            get
            {
                return processingMsg;
            }
            set
            {
                processingMsg = value;
                OnPropertyChanged("ProcessingMsg");
            }
        }

        public StoredValueManageProcessingViewModel(ISessionService sessionService, ICreditHandlerService creditHandlerService, ILanguageService lngSvc, IEquipmentRepository equipmentRepository)
        {
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandlerService;
            languageService = lngSvc;
            this.equipmentRepository = equipmentRepository;
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        /// <summary>
        /// The activity event handlers and the timeout registration are attached before any request
        /// is started. This way a result event raised during the request call still reaches this
        /// view model.
        /// </summary>
        private void ViewLoaded()
        {

            // The activity is kept in a field so that ViewUnloaded detaches from the same instance
            // it attached to here.
            storedValueActivity = sessionService.GetActivity<IStoredValueActivity>(true);
            storedValueActivity.GetInfoSuccess += StoredValueActivity_GetInfoSuccess;
            storedValueActivity.RegistrationSuccess += StoredValueActivity_RegistrationSuccess;
            storedValueActivity.GetInfoFailure += StoredValueActivity_GetInfoFailure;
            storedValueActivity.RegistrationFailure += StoredValueActivity_RegistrationFailure;

            // The registration is keyed to this instance. ViewUnloaded unregisters it so that
            // timeouts sent later no longer reach DialogueTimedOut.
            WeakReferenceMessenger.Default.Register<DialogTimeoutMessage>(this, (r, m) =>
            {
                DialogueTimedOut(m);
            });

            if (transaction != null)
            {
                // Login and LoginWithCheckout both call AccountSearch with true, while
                // CheckoutWithLogin calls it with false. Invalid hands the whole transaction to
                // AddNewCard. Any type not listed starts nothing and shows the stored-value name
                // in the processing text instead of the plain PROCESSING text.
                switch (transaction.StoredValueInfo.StoredValueTransactionType)
                {
                    case StoredValueTransactionType.Register:
                        ProcessingMsg = languageService.GetValue("PROCESSING");
                        RegisterAccount(transaction);
                        break;
                    case StoredValueTransactionType.Login:
                    case StoredValueTransactionType.LoginWithCheckout:
                        ProcessingMsg = languageService.GetValue("PROCESSING");
                        LogginingAccount(transaction.StoredValueInfo, true);
                        break;
                    case StoredValueTransactionType.Update:
                        ProcessingMsg = languageService.GetValue("PROCESSING");
                        UpdatingAccount(transaction);
                        break;
                    case StoredValueTransactionType.RecoverPin:
                        ProcessingMsg = languageService.GetValue("PROCESSING");
                        RecoverPin(transaction.StoredValueInfo);
                        break;
                    case StoredValueTransactionType.CheckoutWithLogin:
                        ProcessingMsg = languageService.GetValue("PROCESSING");
                        LogginingAccount(transaction.StoredValueInfo, false);
                        break;
                    case StoredValueTransactionType.Invalid:
                        ProcessingMsg = languageService.GetValue("PROCESSING");
                        storedValueActivity.AddNewCard(transaction);
                        break;
                    default:
                        ProcessingMsg = string.Format(languageService.GetValue("STORED_VALUE_ACCOUNT_PROCESSING"), creditHandlerService.GetStoredValueName());
                        break;
                }
            }
            else
            {
                ProcessingMsg = string.Format(languageService.GetValue("STORED_VALUE_ACCOUNT_PROCESSING"), creditHandlerService.GetStoredValueName());
            }

        }
        /// <summary>
        /// Without the removals below, the activity would keep references to these handlers, so
        /// results from later requests on it would still run them and send dialog messages.
        /// </summary>
        private void ViewUnloaded()
        {
            WeakReferenceMessenger.Default.Unregister<DialogTimeoutMessage>(this);

            storedValueActivity.GetInfoSuccess -= StoredValueActivity_GetInfoSuccess;
            storedValueActivity.GetInfoFailure -= StoredValueActivity_GetInfoFailure;
            storedValueActivity.RegistrationSuccess -= StoredValueActivity_RegistrationSuccess;
            storedValueActivity.RegistrationFailure -= StoredValueActivity_RegistrationFailure;
            isCheckout = false;
            transaction = null;
        }

        /// <summary>
        /// These request methods are void. Their outcomes come back only through the four event
        /// handlers subscribed in ViewLoaded.
        /// </summary>
        public void RegisterAccount(TransactionData transaction)
        {
            storedValueActivity.Register(transaction.StoredValueInfo, true);
        }

        /// <summary>
        /// The flag is passed through unchanged: true for Login and LoginWithCheckout, false for
        /// CheckoutWithLogin.
        /// </summary>
        public void LogginingAccount(AccountInfo accountInfo, bool isLoginingToAccount)
        {
            storedValueActivity.AccountSearch(accountInfo, isLoginingToAccount);
        }

        public void UpdatingAccount(TransactionData transaction)
        {
            storedValueActivity.UpdateInfo(transaction);
        }

        public void RecoverPin(AccountInfo accountInfo)
        {
            storedValueActivity.RecoverPin(accountInfo);
        }

        /// <summary>
        /// The branches are tested in order. A VeCashCard client with is400Error set gets the
        /// configuration-failure control whatever the transaction type is. Because the later tests
        /// use the null-conditional operator, a result with null StoredValueInfo compares unequal
        /// to every type and falls through to the generic failure control.
        /// </summary>
        private void StoredValueActivity_GetInfoFailure(object sender, TransactionData e)
        {
            // The routing runs on the UI thread, and the thread that raised the event waits until
            // the dialog message has been sent.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (creditHandlerService.Client is VeCashCard veCashCardCheckToken && veCashCardCheckToken.is400Error == true)
                {
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(UserAccountConfigurationFailControl),
                        Notification = "UserAccountConfigurationFailControl"
                    });
                }
                else if (creditHandlerService.Client is VeCashCard && e.StoredValueInfo?.StoredValueTransactionType == StoredValueTransactionType.Register)
                {
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(NewAccountRegistrationControl),
                        Notification = "NewAccount"
                    });

                    // The new-account view model is fetched from the service container after the
                    // dialog message is sent. It receives the barcode carried by the failed
                    // result.
                    NewAccountRegistrationViewModel newAccountViewModel = App.Current.Services.GetService<NewAccountRegistrationViewModel>();
                    newAccountViewModel.BarcodeNumber = e.Barcode;
                }
                else if (creditHandlerService.Client is VeCashCard && e.StoredValueInfo?.StoredValueTransactionType == StoredValueTransactionType.RecoverPin)
                {
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(StoredValueExistingAccountControl),
                        Notification = "StoredValueManageFailControl"
                    });
                    StoredValueExistingAccountViewModel storedValueExistingAccountViewModel = App.Current.Services.GetService<StoredValueExistingAccountViewModel>();
                    // The result's barcode is copied into StoredValueInfo before the whole
                    // transaction is handed to the existing-account view model.
                    e.StoredValueInfo.Barcode = e.Barcode;
                    storedValueExistingAccountViewModel.Transaction = e;
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(UserAccountFailControl),
                        Notification = "StoredValueManageFailControl",
                    });
                }
            });
        }

        /// <summary>
        /// Only VeCashCard clients can take the checkout or recover-pin branches. Every other
        /// success opens the account control with a timeout value of 15000.
        /// </summary>
        private void StoredValueActivity_GetInfoSuccess(object sender, TransactionData e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (creditHandlerService.Client is VeCashCard && e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.LoginWithCheckout)
                {
                    // The checkout view model gets the login flag and the transaction before the
                    // dialog message is sent.
                    var checkoutProcessingStoredValueViewModel = App.Current.Services.GetService<CheckoutProcessingStoredValueViewModel>();
                    checkoutProcessingStoredValueViewModel.isCheckOutWithStoredValueLogin = true;
                    checkoutProcessingStoredValueViewModel.transaction = e;
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(CheckoutProcessingStoredValueControl),
                        Notification = "CheckoutWithLoginingTheAccount"
                    });
                }
                else if (creditHandlerService.Client is VeCashCard && e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.RecoverPin)
                {
                    DialogMessageViewModel dialogViewModel = App.Current.Services.GetService<DialogMessageViewModel>();
                    dialogViewModel.DialogMessage = "Link send successfully!";
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(DialogMessageControl),
                        Notification = "CardReadError",
                        DialogTimeout = new DialogTimeoutMessage()
                        {
                            Timeout = 3000
                        }
                    });
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(UserAccountControl),
                        Notification = "StoredValueManageAccount",
                        DialogTimeout = new DialogTimeoutMessage()
                        {
                            Timeout = 15000
                        }
                    });
                }
            });
        }
        /// <summary>
        /// This handler does not test the client type, unlike the other result handlers. Routing
        /// depends only on the transaction type.
        /// </summary>
        private void StoredValueActivity_RegistrationSuccess(object sender, TransactionData e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.LoginWithCheckout)
                {
                    checkoutActivity = sessionService.GetActivity<ICheckoutActivity>(true);
                    CheckoutProcessingStoredValueViewModel checkoutProcessingStoredValueViewModel = App.Current.Services.GetService<CheckoutProcessingStoredValueViewModel>();
                    // LoginWithCheckout goes straight on into checkout by calling
                    // CheckoutwithLogin on the container's view model. No dialog message is sent
                    // from this branch.
                    checkoutProcessingStoredValueViewModel.CheckoutwithLogin();
                }
                else if (e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.RecoverPin)
                {
                    DialogMessageViewModel dialogViewModel = App.Current.Services.GetService<DialogMessageViewModel>();
                    dialogViewModel.DialogMessage = "Error occured! Please try again later!";
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(DialogMessageControl),
                        Notification = "CardReadError",
                        DialogTimeout = new DialogTimeoutMessage()
                        {
                            Timeout = 3000
                        }
                    });
                }
                else
                {
                    UserAccountViewModel userViewModel = App.Current.Services.GetService<UserAccountViewModel>();
                    // For every type other than LoginWithCheckout and RecoverPin, isFirstCheckIn
                    // is set on the account view model before the account control is shown.
                    userViewModel.isFirstCheckIn = true;

                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(UserAccountControl),
                        Notification = "StoredValueManageAccount",
                        DialogTimeout = new DialogTimeoutMessage()
                        {
                            Timeout = 15000
                        }
                    });
                }
            });
        }
        /// <summary>
        /// A VeCashCard with is400Error set is handled first; after that the transaction type
        /// decides. For example, a failed Login from a VeCashCard whose ResultMessage is "404" goes
        /// to TransactionResult and opens the login control with the account-not-found text. Any
        /// ResultMessage other than "403" or "404" opens the generic failure control instead.
        /// </summary>
        private void StoredValueActivity_RegistrationFailure(object sender, TransactionData e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (creditHandlerService.Client is VeCashCard veCashCard && veCashCard.is400Error == true)
                {
                    // The token error is recorded in the equipment repository before the
                    // configuration-failure control is shown.
                    equipmentRepository.AddMessage(MessageTypes.Error, string.Empty, "VeCashCardConfiguration-TokenError", "", null, "");
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(UserAccountConfigurationFailControl),
                        Notification = "UserAccountConfigurationFailControl"
                    });
                }
                // else if the transaction type is made from registration (for an already registered user)
                else if (e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.Invalid)
                {
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(StoredValueExistingAccountControl),
                        Notification = "StoredValueManageFailControl",
                    });
                    StoredValueExistingAccountViewModel storedValueExistingAccountViewModel = App.Current.Services.GetService<StoredValueExistingAccountViewModel>();
                    e.StoredValueInfo.Barcode = e.Barcode;
                    storedValueExistingAccountViewModel.Transaction = e;
                }
                else if (e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.Login
                        || e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.LoginWithCheckout)
                {
                    // For LoginWithCheckout, the login view model is marked for checkout here
                    // before any dialog opens. This happens whatever value this view model's
                    // isCheckout holds.
                    if (e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.LoginWithCheckout)
                    {
                        LogInAccountViewModel logInAccountViewModel = App.Current.Services.GetService<LogInAccountViewModel>();
                        logInAccountViewModel.isCheckout = true;
                    }

                    // VeCashCard and Demo clients are mapped the same way by ResultMessage. Any
                    // other client type always gets the generic failure control.
                    if (creditHandlerService.Client is VeCashCard checkTokenError)
                    {
                        if (checkTokenError.ResultMessage == "403")
                        {
                            TransactionResult(e, "403");
                        }
                        else if (checkTokenError.ResultMessage == "404")
                        {
                            TransactionResult(e, "404");
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                            {
                                UserControlType = typeof(UserAccountFailControl),
                                Notification = "StoredValueManageFailControl",
                            });
                        }
                    }
                    else if (creditHandlerService.Client is Demo checkDemoError)
                    {
                        if (checkDemoError.ResultMessage == "403")
                        {
                            TransactionResult(e, "403");
                        }
                        else if (checkDemoError.ResultMessage == "404")
                        {
                            TransactionResult(e, "404");
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                            {
                                UserControlType = typeof(UserAccountFailControl),
                                Notification = "StoredValueManageFailControl",
                            });
                        }
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                        {
                            UserControlType = typeof(UserAccountFailControl),
                            Notification = "StoredValueManageFailControl",
                        });
                    }
                }
                else if (e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.RecoverPin)
                {
                    DialogMessageViewModel dialogViewModel = App.Current.Services.GetService<DialogMessageViewModel>();
                    dialogViewModel.DialogMessage = "Error occured! Please try again later!";
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(DialogMessageControl),
                        Notification = "CardReadError",
                        DialogTimeout = new DialogTimeoutMessage()
                        {
                            Timeout = 3000
                        }
                    });
                }
                else if (e.StoredValueInfo.StoredValueTransactionType == StoredValueTransactionType.Register)
                {
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(NewAccountRegistrationControl),
                        Notification = "NewAccount",
                    });

                    NewAccountRegistrationViewModel newAccountViewModel = App.Current.Services.GetService<NewAccountRegistrationViewModel>();
                    newAccountViewModel.BarcodeNumber = e.Barcode;
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(UserAccountFailControl),
                        Notification = "StoredValueManageFailControl",
                    });
                }

            });
        }

        /// <summary>
        /// Any ErrorCode other than "403" is treated as account-not-found; the callers pass only
        /// "403" or "404". The dialog message is sent first, and the login view model's error text,
        /// visibility and entry are set afterwards.
        /// </summary>
        private void TransactionResult(TransactionData e, string ErrorCode)
        {
            LogInAccountViewModel logInAccountViewModel = App.Current.Services.GetService<LogInAccountViewModel>();

            if (ErrorCode == "403")
            {
                WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                {
                    UserControlType = typeof(LogInAccountControl),
                    Notification = "Login403Error",
                });

                logInAccountViewModel.PinErrorText = languageService.GetValue("PIN_WRONG_ENTERED");
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                {
                    UserControlType = typeof(LogInAccountControl),
                    Notification = "Login404Error",
                });

                logInAccountViewModel.PinErrorText = languageService.GetValue("ACCOUNT_NOT_FOUND");
            }

            logInAccountViewModel.PinErrorTextVisibility = Visibility.Visible; //show pin text or/and account not found
            // The search entry from the failed request is copied back into the login view model's
            // entry property.
            logInAccountViewModel.EmailOrPhoneNumberEntry = e.StoredValueInfo.SearchEntry;

            // This only ever sets the flag to true. A false value here leaves what the login view
            // model already holds, such as the true set earlier for LoginWithCheckout.
            if (isCheckout)
            {
                logInAccountViewModel.isCheckout = true; //for going back to a checkout processing

            }
        }
        /// <summary>
        /// Runs for every DialogTimeoutMessage sent while this view is loaded. SetOffline is always
        /// called first, whichever branch follows.
        /// </summary>
        private void DialogueTimedOut(DialogTimeoutMessage msg)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                //setting offline mode for returning the credit in cases of no response from server whenever we login or register an account
                storedValueActivity.SetOffline();

                if (storedValueActivity.Transaction.StoredValueInfo == null) //if modal popup appears during search by barcode stage
                {
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(UserAccountFailControl),
                        Notification = "GoBackToAccountManager",
                    });
                }
                else //if modal popup appears after we put stored value info
                {
                    // This branch reopens the account control with a shorter timeout value of
                    // 10000, compared with 15000 in the success handlers.
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
                    {
                        UserControlType = typeof(UserAccountControl),
                        Notification = "StoredValueManageAccount",
                        DialogTimeout = new DialogTimeoutMessage()
                        {
                            Timeout = 10000
                        }
                    });
                }               
            });
        }
    }
}
