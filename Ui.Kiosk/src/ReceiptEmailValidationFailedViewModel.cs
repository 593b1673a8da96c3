/*
 * Backs the dialog shown when a receipt email address fails validation. It loads the localized
 * failure text and listens for DialogTimeoutMessage while visible. On timeout it sends a
 * DialogWindowMessage that returns to the control type the caller placed in ReturnType.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Service.Language;
using System;
using System.Windows;
using System.Windows.Input;

namespace Ui.Kiosk
{
    public class ReceiptEmailValidationFailedViewModel : ObservableObject
    {
        #region Public Properties

        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Set by the caller before the dialog loads; ViewUnloaded resets it to null.
        /// </summary>
        public Type ReturnType { get; set; }

        private string email;
        public string Email
        {
            get { return email; }
            set
            {
                email = value;
                OnPropertyChanged("Email");
            }
        }

        private string _emailFailedText;
        public string EmailFailedText
        {
            get { return _emailFailedText; }
            set
            {
                _emailFailedText = value;
                OnPropertyChanged("EmailFailedText");
            }
        }

        #endregion

        #region Private Fields
        private readonly ILanguageService languageService;
        #endregion

        #region Constructor(s)

        public ReceiptEmailValidationFailedViewModel(ILanguageService lngSvc)
        {
            languageService = lngSvc;
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        #endregion

        #region Private Methods


        private void ViewLoaded()
        {
            EmailFailedText = languageService.GetValue("EMAIL_VALIDATION_FAILED");
            //the dialogue boxes time-out after a while using this listener

            WeakReferenceMessenger.Default.Register<DialogTimeoutMessage>(this, (r, m) => { DialogueTimedOut(m); });
        }

        /// <summary>
        /// Stops listening for timeouts and forgets the return target, so a later visit needs a
        /// fresh ReturnType.
        /// </summary>
        private void ViewUnloaded()
        {
            WeakReferenceMessenger.Default.Unregister<DialogTimeoutMessage>(this);
            ReturnType = null;
        }

        //frees up kiosk resources after time-out
        public void DialogueTimedOut(DialogTimeoutMessage msg)
        {
            // The send runs on the UI thread whatever thread delivered the timeout, and it does
            // not unregister, which ViewUnloaded does.
            Application.Current.Dispatcher.Invoke(() =>
            {
                WeakReferenceMessenger.Default.Send(new DialogWindowMessage
                {
                    UserControlType = ReturnType,
                    Notification = "ReturnToAdminMenu"
                });
            });
        }
        #endregion
    }
}
