/*
 * Routes the screens' messages on the weak-reference messenger to the window. One message kind
 * replaces the main content with a new instance, one shows or closes the single dialog, and the
 * others toggle the hot buttons and fill the welcome headers. Controls named by type are built
 * with Activator.CreateInstance, so each needs a public parameterless constructor. A timed dialog
 * keeps one DispatcherTimer, and each new dialog message stops it first.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Service.Language;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Ui.Kiosk
{
    /// <summary>
    /// Hosts the current screen, the welcome section, the hot buttons and one dialog, as the screens' messages say
    /// </summary>
    public partial class MainWindow : Window
    {
        private DispatcherTimer dialogTimer;

        public MainWindow()
        {
            InitializeComponent();
            WelcomeSection.DataContext = App.Current.Services.GetService<WelcomeMessageViewModel>();
            CloseDialogButton.Content = App.Current.Services.GetService<ILanguageService>().GetValue("CLOSE_TEXT");

            // Each switch builds a new control, so the old one is dropped and its Unloaded
            // handlers run.
            WeakReferenceMessenger.Default.Register<SwitchCurrentContentViewMessage>(this, (r, m) => CurrentContent.Content = Activator.CreateInstance(m.UserControlType));
            WeakReferenceMessenger.Default.Register<DialogWindowMessage>(this, (r, m) => ShowDialog(m));
            WeakReferenceMessenger.Default.Register<HotButtonsVisible>(this, (r, m) => HotButtons.Visibility = m.Visible ? Visibility.Visible : Visibility.Collapsed);
            WeakReferenceMessenger.Default.Register<WelcomeSectionMessage>(this, (r, m) =>
            {
                HeaderOnTheTop.Text = m.HeaderOnTheTop;
                HeaderOnTheBottom.Text = m.HeaderOnTheBottom;
                CartSummary.Visibility = m.CartVisibility;
            });
            CurrentContent.Content = new ShoppingCartControl();
        }

        /// <summary>
        /// Shows the dialog's control (closes the dialog on CloseSnapshot or without one); when a timed dialog's time is up
        /// its DialogTimeoutMessage is sent, and the dialog closed unless an answer to it opened another
        /// </summary>
        private void ShowDialog(DialogWindowMessage m)
        {
            // Stops the previous dialog's timer so that its timeout cannot send its message or
            // close this newer dialog.
            dialogTimer?.Stop();
            // An empty message, as CloseDialog_Click sends, closes the dialog. So does one with
            // Notification CloseSnapshot, even when it names a control type.
            var control = m.Notification == "CloseSnapshot" || m.UserControlType == null ? null : Activator.CreateInstance(m.UserControlType);
            DialogContent.Content = control;
            Dialog.Visibility = control == null ? Visibility.Collapsed : Visibility.Visible;
            if (control != null && m.DialogTimeout != null)
            {
                // Timeout is in milliseconds: the 30000 from
                // StoredValueManageProcessingControl.Start gives 30 seconds.
                dialogTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(m.DialogTimeout.Timeout) };
                dialogTimer.Tick += (s, e) =>
                {
                    ((DispatcherTimer)s).Stop();
                    // Sent before closing, so its handlers can open a follow-up dialog, which the
                    // check below then leaves open.
                    WeakReferenceMessenger.Default.Send(m.DialogTimeout);
                    if (DialogContent.Content == control)
                    {
                        ShowDialog(new DialogWindowMessage());
                    }
                };
                dialogTimer.Start();
            }
        }

        private void CloseDialog_Click(object sender, RoutedEventArgs e)
        {
            ShowDialog(new DialogWindowMessage());
        }

        private void LogIn_Click(object sender, RoutedEventArgs e)
        {
            LogInAccountControl.Open(false);
        }

        private void NewAccount_Click(object sender, RoutedEventArgs e)
        {
            WeakReferenceMessenger.Default.Send(new DialogWindowMessage { UserControlType = typeof(NewAccountRegistrationControl), Notification = "NewAccount" });
        }
    }
}
