/*
 * Code-behind for a window that moves keyboard focus to its button when it becomes enabled.
 */
using System;

using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    public partial class Personalize: Window {
        public Personalize() {
            InitializeComponent();
        }

        private void Button_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
            Button okButton = sender as Button;
            if (okButton.IsEnabled) {
                // Focusing is queued through the dispatcher instead of being done inside the
                // change callback.
                okButton.Dispatcher.BeginInvoke(new Action(() => { okButton.Focus(); System.Windows.Input.Keyboard.Focus(okButton); }), null);
            }
        }
    }
}
