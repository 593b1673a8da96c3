using CommunityToolkit.Mvvm.ComponentModel;

namespace Ui.Kiosk
{
    /// <summary>
    /// The on-screen keyboard's state the screens set
    /// </summary>
    public class KeyboardViewModel : ObservableObject
    {
        /// <summary>
        /// Plain properties: setting either raises no change notice to bindings.
        /// </summary>
        public KeyboardWindowMessage KeyboardWindowMessageForOpeningKeyboard { get; set; }
        public string UserEntry { get; set; }
    }
}
