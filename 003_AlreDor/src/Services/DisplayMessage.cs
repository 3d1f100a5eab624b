/*
 * Shows the program's alerts, yes/no and three-way questions, save dialogs and non-blocking
 * notices. Every public call goes through OnUI, which runs the work on the application dispatcher
 * and waits for it, so a caller on a background thread gets the user's answer just as a UI-thread
 * caller does. Questions go through Ask, which returns a button index that the public methods turn
 * into bool or bool?. Subtitles and ShowSync share the single MessageWindow field:
 * ShowMessageWindow replaces its window and Hide closes it.
 */
using AlreDor.View;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AlreDor.Services
{
    /// <summary>
    /// The message service that App registers for IDisplayMessage. Alerts are message boxes,
    /// questions a small window with the caller's option names, subtitles and waiting notices a
    /// MessageWindow. Callers may be on any thread, so everything runs on the UI dispatcher.
    /// </summary>
    public class DisplayMessage : IDisplayMessage
    {
        /// <summary>
        /// How long a transient subtitle stays open before its timer closes it.
        /// </summary>
        private const double SubtitleSeconds = 3;
        /// <summary>
        /// The notice window currently open, or null; it is only read and written on the UI thread,
        /// inside OnUI.
        /// </summary>
        private MessageWindow MessageWindow;

        public Boolean Show(String title, String msg)
        {
            // Index 0 is the first button, so only pressing "Yes" gives true; "No", Escape or
            // closing the window give false.
            return Ask(title, msg, "Yes", "No") == 0;
        }

        public Boolean Show(String title, String msg, String okOption, String cancelOption)
        {
            return Ask(title, msg, okOption, cancelOption) == 0;
        }

        public void ShowInformation(String title, String msg)
        {
            Box(title, msg, MessageBoxImage.Information);
        }

        public void ShowWarning(String title, String msg)
        {
            Box(title, msg, MessageBoxImage.Warning);
        }

        public void ShowAlert(String title, String msg)
        {
            Box(title, msg, MessageBoxImage.Exclamation);
        }

        public void ShowError(String title, String msg)
        {
            Box(title, msg, MessageBoxImage.Error);
        }

        public void ShowSubtitle(String msg, Boolean transient = true)
        {
            ShowMessageWindow(String.Empty, msg, transient);
        }

        public void ShowFrameworkAlert()
        {
            ShowAlert("Framework structure", "The visible atoms are bonded into a continuous framework, so they cannot be divided into molecules.");
        }

        public void ShowNoBondingAlert()
        {
            ShowAlert("No bonds", "This command needs bonds, and the structure has none. Add or generate bonds first.");
        }

        public void ShowNoMoleculeAlert()
        {
            ShowAlert("No molecules", "There are no complete molecules among the visible atoms.");
        }

        /// <summary>
        /// true for the first option, false for the second, null for the third or when the window
        /// is closed.
        /// </summary>
        public Boolean? ShowThreeOptionAlert(String title, String msg, String firstOption, String secondOption, String thirdOption)
        {
            // Escape presses the last button, because Ask marks it as the cancel button, so it
            // lands in the null case together with the -1 from closing the window.
            int choice = Ask(title, msg, firstOption, secondOption, thirdOption);
            if (choice == 0) return true;
            if (choice == 1) return false;
            return null;
        }

        /// <summary>
        /// Returns the chosen path, or null when the user cancels.
        /// </summary>
        public String SaveFile(FileInformation[] extensions, String fileName)
        {
            // Each entry becomes "description (patterns)|patterns": a description "CIF file" with
            // extensions "cif" and "txt" gives "CIF file (*.cif;*.txt)|*.cif;*.txt", and the
            // entries are joined with '|'.
            string filter = String.Join("|", extensions.Select(f =>
            {
                string patterns = String.Join(";", f.Extensions.Select(e => "*." + e));
                return String.Format("{0} ({1})|{1}", f.Description, patterns);
            }));
            return OnUI(() =>
            {
                var dialog = new SaveFileDialog() { Filter = filter, FileName = fileName, AddExtension = true };
                return dialog.ShowDialog() == true ? dialog.FileName : null;
            });
        }

        public void ShowSync(String title, String msg)
        {
            ShowMessageWindow(title, msg, false);
        }

        public void Hide()
        {
            OnUI(() =>
            {
                MessageWindow?.Close();
                MessageWindow = null;
                return true;
            });
        }

        private void Box(String title, String msg, MessageBoxImage image)
        {
            OnUI(() => MessageBox.Show(msg, title, MessageBoxButton.OK, image));
        }

        /// <summary>
        /// One message window at a time: a new message replaces the last. A transient one closes
        /// itself after a few seconds.
        /// </summary>
        private void ShowMessageWindow(String title, String msg, Boolean transient)
        {
            OnUI(() =>
            {
                // Only one notice is kept: the previous one is closed before the new one takes its
                // place.
                MessageWindow?.Close();
                // ShowActivated false keeps the keyboard focus in the window the user is working
                // in.
                var window = new MessageWindow()
                {
                    Title = title,
                    Content = new TextBlock() { Text = msg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16), MaxWidth = 480 },
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ShowActivated = false,
                };
                // A missing or hidden main window cannot serve as owner, so the notice is then
                // centred on the screen.
                if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                {
                    window.Owner = Application.Current.MainWindow;
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                // The check stops a replaced window that closes late, for example by its own
                // timer, from clearing the field that now holds its successor.
                window.Closed += (s, e) => { if (MessageWindow == window) MessageWindow = null; };
                MessageWindow = window;
                window.Show();

                // Each transient window gets its own timer, and stopping it in the first tick
                // makes the close happen only once.
                if (transient)
                {
                    var timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(SubtitleSeconds) };
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        window.Close();
                    };
                    timer.Start();
                }
                return true;
            });
        }

        /// <summary>
        /// Shows the message with one button per option and returns the index of the one pressed,
        /// or -1 when the window is closed without a choice.
        /// </summary>
        private int Ask(String title, String msg, params String[] options)
        {
            return OnUI(() =>
            {
                // Stays -1 unless a button sets it, which tells closing the window apart from a
                // choice.
                int choice = -1;
                // The active window is the owner, so a question raised from a dialog sits over
                // that dialog; otherwise the main window is used.
                var window = new Window()
                {
                    Title = title,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow,
                };
                if (window.Owner == null || !window.Owner.IsVisible)
                {
                    window.Owner = null;
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                var buttons = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                for (int i = 0; i < options.Length; i++)
                {
                    // A copy is taken on each pass, because a lambda that captured the loop
                    // variable itself would report options.Length for every button.
                    int index = i;
                    // Enter presses the first option and Escape the last, so with two options
                    // Escape counts as the second.
                    var button = new Button() { Content = options[i], MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsDefault = i == 0, IsCancel = i == options.Length - 1 };
                    button.Click += (s, e) => { choice = index; window.Close(); };
                    buttons.Children.Add(button);
                }
                var panel = new StackPanel() { Margin = new Thickness(16) };
                panel.Children.Add(new TextBlock() { Text = msg, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new Thickness(0, 0, 0, 16) });
                panel.Children.Add(buttons);
                window.Content = panel;

                // Blocks until a click handler or the user closes the window; choice then holds
                // the answer.
                window.ShowDialog();
                return choice;
            });
        }

        private static T OnUI<T>(Func<T> action)
        {
            var dispatcher = Application.Current.Dispatcher;
            // Invoke runs the function on the UI thread and blocks the caller until it returns, so
            // results such as Ask's index also reach background threads.
            return dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
        }
    }
}
