/*
 * Message types that the screens and the main window exchange over the messenger. They carry
 * settable data only, and the main window acts on the dialog, content switch, hot button and
 * welcome section ones.
 */
using System;
using System.Windows;

namespace Ui.Kiosk
{
    /// <summary>
    /// Shows the control of UserControlType in the main window's dialog (none: closes it), timing out after DialogTimeout
    /// </summary>
    public class DialogWindowMessage
    {
        public Type UserControlType { get; set; }
        /// <summary>
        /// The main window checks it only for CloseSnapshot, which closes the dialog whatever the
        /// type.
        /// </summary>
        public string Notification { get; set; }
        /// <summary>
        /// Null means the dialog stays until it is replaced or closed. Otherwise this same object
        /// is sent as a message when the dialog's time runs out.
        /// </summary>
        public DialogTimeoutMessage DialogTimeout { get; set; }
    }

    public class DialogTimeoutMessage
    {
        /// <summary>
        /// In milliseconds, for example 30000 for 30 seconds.
        /// </summary>
        public int Timeout { get; set; }
    }

    public class KeyboardWindowMessage
    {
        public string InputScope { get; set; }
        public string TextBoxName { get; set; }
        public bool MakeInitialCapital { get; set; }
        public string AllUserEntry { get; set; }
        public string LetterEntry { get; set; }
        public int EntryLength { get; set; }
        public int CurrentIndex { get; set; }
        public int NextIndex { get; set; }
        public bool isKeyboardOpen { get; set; }
    }

    public class ChangeLanguageMessage
    {
    }

    public class WelcomeSectionMessage
    {
        public string HeaderOnTheTop { get; set; }
        public string HeaderOnTheBottom { get; set; }
        public Visibility CartVisibility { get; set; }
    }

    public class HotButtonsVisible
    {
        public bool Visible { get; set; }
        public string Notification { get; set; }
    }

    public class SwitchCurrentContentViewMessage
    {
        public Type UserControlType { get; set; }
        public string Notification { get; set; }
    }
}
