/*
 * Implements the launcher's own modal message window as a WPF Window that binds to itself. The
 * constructor stores the message, caption, button set and starting result, and the visibility
 * properties derive which buttons the XAML shows from the button set. Button handlers record a
 * result and close; the close command picks a result from the button set. Show builds and runs the
 * window on the main window's dispatcher and returns the recorded result.
 */
using System.Windows;
using System.Windows.Input;

namespace LanraRia
{
    /// <summary>
    /// Interaktionslogik für MessageBox.xaml
    /// </summary>
    public partial class MessageBox : Window
    {
        private string _message = "";
        private MessageBoxButton _buttons;
        private MessageBoxResult _result;

        public MessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            _message = message;
            Title = caption;
            _buttons = buttons;
            // The starting result is what Result reports if the window closes by a path that sets
            // nothing else.
            _result = defaultResult;
            // DataContext is set before InitializeComponent so bindings to Message and the
            // visibility properties resolve against this instance.
            this.DataContext = this;

            InitializeComponent();

            this.CommandBindings.Add(new System.Windows.Input.CommandBinding(
                SystemCommands.CloseWindowCommand, OnCloseWindow));
        }

        public string Message { get { return _message; } }

        public bool IsNoButtonVisible
        {
            get
            {
                return _buttons == MessageBoxButton.YesNo || _buttons == MessageBoxButton.YesNoCancel;
            }
        }

        public bool IsYesButtonVisible
        {
            get
            {
                return _buttons == MessageBoxButton.YesNo || _buttons == MessageBoxButton.YesNoCancel;
            }
        }

        public bool IsCancelButtonVisible
        {
            get
            {
                return _buttons == MessageBoxButton.OKCancel || _buttons == MessageBoxButton.YesNoCancel;
            }
        }

        public bool IsOkButtonVisible
        {
            get
            {
                return _buttons == MessageBoxButton.OK || _buttons == MessageBoxButton.OKCancel;
            }
        }

        public MessageBoxResult Result { get { return _result; } }

        public void No(object sender, System.EventArgs e)
        {
            _result = MessageBoxResult.No;
            Close();
        }

        public void Yes(object sender, System.EventArgs e)
        {
            _result = MessageBoxResult.Yes;
            Close();
        }

        public void Cancel(object sender, System.EventArgs e)
        {
            _result = MessageBoxResult.Cancel;
            Close();
        }

        public void Ok(object sender, System.EventArgs e)
        {
            _result = MessageBoxResult.OK;
            Close();
        }

        private void OnCloseWindow(object target, ExecutedRoutedEventArgs e)
        {
            // Picks the least committal choice: Cancel when offered, OK for an OK-only box, No for
            // YesNo; e.g. YesNo gives no Cancel, is not OK, shows No, so the result is No.
            _result = IsCancelButtonVisible ? MessageBoxResult.Cancel : 
                _buttons == MessageBoxButton.OK ? MessageBoxResult.OK :
                IsNoButtonVisible ? MessageBoxResult.No : MessageBoxResult.None;
            SystemCommands.CloseWindow(this);
        }

        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.OK)
        {
            MessageBox mb = null;

            // Dispatcher.Invoke runs the lambda on the UI thread and blocks the caller until
            // ShowDialog returns, so Show works from worker threads and mb is set before it is
            // read below.
            MainLogic.mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(
                () => {
                    mb = new MessageBox(message, title, buttons, defaultResult);
                    mb.ShowDialog(); }
                ));

            // Read after the window has closed, so it holds the button, close-command or default
            // result.
            return mb.Result;

        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove lets the user move the window by dragging anywhere that raises this
            // handler.
            this.DragMove();
        }
    }
}
