/*
 * Holds a dialog's text; SetProperty raises the change notice only when the value differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ui.Kiosk
{
    public class DialogMessageViewModel : ObservableObject
    {
        private string dialogMessage;
        public string DialogMessage { get { return dialogMessage; } set { SetProperty(ref dialogMessage, value); } }
    }
}
