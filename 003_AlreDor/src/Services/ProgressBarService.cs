/*
 * Drives a single progress window built in code. Create makes the window, message, bar, count and
 * cancel button and stores them in fields, Update fills them, and SetProgress, IncrementProgress,
 * Reset and ChangeStatus change them later. Show reuses an open window, while ShowSync always
 * replaces it and blocks in ShowDialog until the window is closed. Every call goes through OnUI,
 * so it runs synchronously on the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlreDor.Services
{
    /// <summary>
    /// The progress display that App registers for IProgressBarService: one small window with the
    /// message, a bar and, when a cancel command is given, a Cancel button. Work reports from
    /// background threads, so every call runs on the UI dispatcher.
    /// </summary>
    public class ProgressBarService : IProgressBarService
    {
        /// <summary>
        /// The open progress window, or null. The control fields below stay set from the last
        /// Create even after this window closes.
        /// </summary>
        private Window Window;
        private TextBlock Message;
        private ProgressBar Bar;
        private TextBlock Count;
        private Button CancelButton;

        public void Show(string msg, ICommand cancelCommand, double? maximum)
        {
            OnUI(() =>
            {
                // A window that is already open is updated in place, so repeated Show calls change
                // its text and maximum without building a new window.
                if (Window == null) Create(false);
                Update(msg, cancelCommand, maximum);
                if (!Window.IsVisible) Window.Show();
            });
        }

        public void Show(string msg)
        {
            Show(msg, null, null);
        }

        /// <summary>
        /// Shows the window modally: the call returns, and the UI takes input again, once Hide is
        /// called from the work.
        /// </summary>
        public void ShowSync(string msg, ICommand cancelCommand = null)
        {
            OnUI(() =>
            {
                // A modal session always starts with a fresh window, and any window already open
                // is closed first.
                Window?.Close();
                Create(true);
                Update(msg, cancelCommand, null);
                // ShowDialog runs a nested message loop, so this call returns only once Hide or
                // the user closes the window.
                Window.ShowDialog();
            });
        }

        public void SetProgress(double percentage)
        {
            OnUI(() =>
            {
                if (Bar == null) return;
                Bar.IsIndeterminate = false;
                // The bar's scale is its Maximum, so the percentage is rescaled: with Maximum 200,
                // a percentage of 25 gives a value of 50 and the count "50 / 200".
                Bar.Value = Bar.Maximum / 100.0 * percentage;
                UpdateCount();
            });
        }

        public void IncrementProgress(double? maximum = null)
        {
            OnUI(() =>
            {
                if (Bar == null) return;
                if (maximum.HasValue) Bar.Maximum = maximum.Value;
                Bar.IsIndeterminate = false;
                // Each call adds one step and stops at Maximum, so extra increments leave the bar
                // full instead of going past it.
                Bar.Value = Math.Min(Bar.Value + 1, Bar.Maximum);
                UpdateCount();
            });
        }

        public void Reset()
        {
            OnUI(() =>
            {
                if (Bar == null) return;
                Bar.Value = 0;
                UpdateCount();
            });
        }

        public void Hide()
        {
            OnUI(() =>
            {
                // The field is cleared before closing, so the Closed handler finds nothing to
                // clear and a later Show builds a new window.
                var window = Window;
                Window = null;
                window?.Close();
            });
        }

        public void ChangeStatus(string msg)
        {
            OnUI(() =>
            {
                if (Message != null) Message.Text = msg;
            });
        }

        private void Create(bool modal)
        {
            Message = new TextBlock() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            Bar = new ProgressBar() { Height = 16, Minimum = 0, Maximum = 100, IsIndeterminate = true };
            Count = new TextBlock() { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
            CancelButton = new Button() { Content = "Cancel", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };

            var panel = new StackPanel() { Margin = new Thickness(16), Width = 320 };
            panel.Children.Add(Message);
            panel.Children.Add(Bar);
            panel.Children.Add(Count);
            panel.Children.Add(CancelButton);

            var window = new Window()
            {
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                ShowInTaskbar = false,
            };
            var owner = Application.Current.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Clears the field only if it still refers to this window, so closing an older window
            // cannot drop a newer one.
            window.Closed += (s, e) => { if (Window == window) Window = null; };
            Window = window;
        }

        private void Update(string msg, ICommand cancelCommand, double? maximum)
        {
            Message.Text = msg;
            Window.Title = msg;
            // Without a maximum the bar stays indeterminate, as Create made it, until progress is
            // reported.
            if (maximum.HasValue)
            {
                Bar.IsIndeterminate = false;
                Bar.Maximum = maximum.Value;
            }
            UpdateCount();

            // Cancel appears only when a command is given; bound to the button, the command's
            // CanExecute enables or disables it.
            CancelButton.Visibility = cancelCommand != null ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.Command = cancelCommand;
        }

        /// <summary>
        /// The numbers show only for a bar with a real maximum (some work passes double.MaxValue
        /// while it does not yet know how much there is).
        /// </summary>
        private void UpdateCount()
        {
            bool counting = !Bar.IsIndeterminate && Bar.Maximum < double.MaxValue;
            Count.Text = counting ? String.Format("{0:0} / {1:0}", Bar.Value, Bar.Maximum) : String.Empty;
        }

        private static void OnUI(Action action)
        {
            var dispatcher = Application.Current.Dispatcher;
            // Runs synchronously either way, so the change is made before the call returns.
            if (dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        }
    }
}
