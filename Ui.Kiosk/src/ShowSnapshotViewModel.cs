/*
 * Drives the dialog shown after a shopping cart is cancelled. A caller sets SnapshotGuid,
 * CancelledSale and, through SetImageBrush, the snapshot image; the sale and id must be set before
 * the view loads for them to be recorded. On load it can play an alert sound, fills its four texts
 * from the language service and records an error message that ties the cancelled sale to the
 * snapshot id. The OK command sends a close notification through the messenger and resets session
 * activities. Unloading clears the per-dialog state so a later showing does not carry over the
 * previous image, sale or id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DataModel;
using DataModel.Repositories;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Language;
using Service.Session;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DataModel.Entities;

namespace Ui.Kiosk
{
    public class ShowSnapshotViewModel : ObservableObject
    {
        ISessionService sessionService;
        ILanguageService languageService;
        IConfigurationService configurationService;
        IEquipmentRepository equipmentRepository;
        public ICommand OkCommand { get; set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        private ImageBrush _snapShotImage;
        public ImageBrush SnapShotImage { get { return _snapShotImage; } set { _snapShotImage = value; OnPropertyChanged("SnapShotImage"); } }

        private string _transactionCanceledText;
        public string TransactionCanceledText
        {
            get { return _transactionCanceledText; }
            set
            {
                _transactionCanceledText = value; OnPropertyChanged("TransactionCanceledText");
            }
        }

        private string _messageText;
        public string MessageText
        {
            get { return _messageText; }
            set
            {
                _messageText = value;
                OnPropertyChanged("MessageText");
            }
        }
        private string _thankYouText;
        public string ThankYouText
        {
            get { return _thankYouText; }
            set
            {
                _thankYouText = value;
                OnPropertyChanged("ThankYouText");
            }
        }

        private string _okText;
        public string OKText
        {
            get { return _okText; }
            set
            {
                _okText = value;
                OnPropertyChanged("OKText");
            }
        }


        public string SnapshotGuid { get; set; }
        public Sale CancelledSale { get; set; }

        NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public ShowSnapshotViewModel(ISessionService sessionService, ILanguageService languageService, IConfigurationService configurationService, IEquipmentRepository equipmentRepository)
        {
            this.sessionService = sessionService;
            this.languageService = languageService;
            this.configurationService = configurationService;
            this.equipmentRepository = equipmentRepository;
            OkCommand = new RelayCommand(OK);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }


        private void ViewLoaded()
        {
            try
            {
                // The setting defaults to true, so the alert plays unless it is turned off.
                // Playback runs through the UI dispatcher on the application's media player.
                // Invoke rethrows any failure from the delegate, and the catch only logs it, so
                // the texts and the message below are still set.
                if (configurationService.GetValue(SettingNames.CREDITHANDLER_CANCELATIONAUDIOALERT, true))
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ((App)Application.Current).MediaPlayer.Open(new Uri("Sounds/TransactionCanceled.wav", UriKind.Relative));
                        ((App)Application.Current).MediaPlayer.Play();
                    });
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception occurred while playing cancelation audio alert");
            }

            TransactionCanceledText = languageService.GetValue("TRANSACTION_CANCELLED");
            MessageText = languageService.GetValue("TRANSACTION_CANCELLED_MESSAGE");
            ThankYouText = languageService.GetValue("THANK_YOU");
            OKText = languageService.GetValue("OK");

            // Uses whatever CancelledSale and SnapshotGuid hold at this moment. If the view loads
            // again after an unload without these being reassigned, they are null and empty here.
            equipmentRepository.AddMessage(MessageTypes.Error,string.Empty,"ShoppingCartCancelled", null, CancelledSale, SnapshotGuid);
        }

        private void ViewUnloaded()
        {
            // These three resets undo what the caller assigned for this showing, so the next
            // cancellation starts without stale data.
            SnapShotImage = null;
            CancelledSale = null;
            SnapshotGuid = string.Empty;
        }

        /// <summary>
        /// Each call wraps the bitmap in a new brush. The SnapShotImage setter raises the change
        /// notification that the binding needs.
        /// </summary>
        public void SetImageBrush(BitmapImage bmp)
        {
            ImageBrush bmpImg = new ImageBrush();
            bmpImg.ImageSource = bmp;
            SnapShotImage = bmpImg;
        }

        /// <summary>
        /// The dialog host receives a null UserControlType together with the CloseSnapshot
        /// notification. Session activities are reset only after the close message has been sent.
        /// </summary>
        public void OK()
        {
            WeakReferenceMessenger.Default.Send(new DialogWindowMessage()
            {
                UserControlType = null,
                Notification = "CloseSnapshot"
            });

            sessionService.ResetActivities();
        }
    }
}
