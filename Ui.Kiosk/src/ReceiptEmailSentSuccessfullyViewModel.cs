/*
 * Backs the dialog shown after a receipt email is sent, choosing between an automatic-receipt text
 * and a plain success text. Callers set isAutoMessage, transaction and ReturnType before the view
 * loads. ViewLoaded builds the text and starts listening for DialogTimeoutMessage. ViewUnloaded
 * stops listening and resets that state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Service.CreditHandler;
using Service.Language;
using Service.Session;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ui.Kiosk
{
	class ReceiptEmailSentSuccessfullyViewModel : ObservableObject
    {
        #region Public Properties

        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        /// <summary>
        /// Set by the caller before loading; when true, ViewLoaded reads the email from
        /// transaction, which must then hold StoredValueInfo.
        /// </summary>
        public bool isAutoMessage;

        private Type returnType;
        public Type ReturnType
        {
            get { return returnType; }
            set
            {
                returnType = value;
                OnPropertyChanged("ReturnType");
            }
        }

        public TransactionData transaction;

        private string _emailSentText;
        public string EmailSentText
        {
            get { return _emailSentText; }
            set
            {
                _emailSentText = value;
                OnPropertyChanged("EmailSentText");
            }
        }
        #endregion

        #region Private Fields
        private readonly ILanguageService languageService;
        private readonly ISessionService sessionService;

        #endregion

        #region Constructor(s)


        public ReceiptEmailSentSuccessfullyViewModel(ILanguageService lngSvc, ISessionService sessionService)
        {
            languageService = lngSvc;
            this.sessionService = sessionService;
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        #endregion

        #region Private Methods

        private void ViewUnloaded()
        {
            WeakReferenceMessenger.Default.Unregister<DialogTimeoutMessage>(this);
            ReturnType = null;
            isAutoMessage = false;
        }
        /// <summary>
        /// Registration here pairs with the unregistration in ViewUnloaded, so each visit listens
        /// for timeouts only while shown.
        /// </summary>
        private void ViewLoaded()
        {
            if (isAutoMessage)
            {
                EmailSentText = string.Format(languageService.GetValue("AUTO_RECEIPT"), transaction.StoredValueInfo.Email);
            }
            else
            {
                EmailSentText = languageService.GetValue("EMAIL_SENT_SUCCESSFULLY");
            }
            //the dialogue boxes time-out after a while using this listener
            WeakReferenceMessenger.Default.Register<DialogTimeoutMessage>(this, (r, m) => { DialogueTimedOut(m); });
        }

        //frees up kiosk resources after time-out
        public void DialogueTimedOut(DialogTimeoutMessage msg)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // When the dialog returns to the account view, it re-requests stored-value info to
                // refresh that view and stays registered. Every other return target unregisters
                // and asks the dialog host to show ReturnType.
                if (returnType == typeof(UserAccountControl))
                {
                    //Re-request information to update VIEW
                    sessionService.GetActivity<IStoredValueActivity>(true).GetInfo(true);
                }
                else
                {
                    WeakReferenceMessenger.Default.Unregister<DialogTimeoutMessage>(this);
                    WeakReferenceMessenger.Default.Send(new DialogWindowMessage
                    {
                        UserControlType = ReturnType,
                        Notification = "ReturnToAdminMenu"
                    });
                }
            });

        }
        #endregion
    }
}
