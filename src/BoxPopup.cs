/*
 * Gives the launcher fixed-caption popups built on the window class LanraRia.MessageBox, which the
 * unqualified MessageBox name resolves to inside this namespace ahead of the System.Windows type.
 * The three Display methods differ only in caption and icon, offer just an OK button and discard
 * the result, while DisplayDialog lets the caller choose the buttons and returns the user's
 * choice.
 */
using System.Windows;

namespace LanraRia
{
    struct BoxPopup
    {
        /// <summary>
        /// Displays an info message box
        /// </summary>
        public static void DisplayInfo(string msg)
        {
            string caption = "LanraRia Info";
            MessageBoxButton buttons = MessageBoxButton.OK;
            MessageBoxImage icon = MessageBoxImage.Asterisk;

            MessageBox.Show(msg, caption, buttons, icon, MessageBoxResult.OK);
        }

        /// <summary>
        /// Displays an error message box
        /// </summary>
        public static void DisplayError(string msg)
        {
            string caption = "LanraRia Error";
            MessageBoxButton buttons = MessageBoxButton.OK;
            MessageBoxImage icon = MessageBoxImage.Stop;

            MessageBox.Show(msg, caption, buttons, icon, MessageBoxResult.OK);
        }

        /// <summary>
        /// Displays a critical error message box
        /// </summary>
        public static void DisplayCriticalError(string msg)
        {
            string caption = "LanraRia Critical Error";
            MessageBoxButton buttons = MessageBoxButton.OK;
            MessageBoxImage icon = MessageBoxImage.Stop;

            MessageBox.Show(msg, caption, buttons, icon, MessageBoxResult.OK);
        }

        /// <summary>
        /// Displays a dialog box
        /// </summary>
        public static MessageBoxResult DisplayDialog(string msg, MessageBoxButton buttons, MessageBoxResult defaultResult)
        {
            string caption = "LanraRia Dialog";
            MessageBoxImage icon = MessageBoxImage.Question;

            // defaultResult becomes the window's starting result, so it comes back unchanged only
            // if the window closes without a button click or the close command.
            return MessageBox.Show(msg, caption, buttons, icon, defaultResult);
        }
    }
}
