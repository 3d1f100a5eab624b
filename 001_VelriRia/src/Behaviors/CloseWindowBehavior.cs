/*
 * Closes the window it is attached to when a bindable boolean becomes true, so a bound flag can
 * close a window. The static change callback forwards to the instance method.
 */
using System.Windows;
using Microsoft.Xaml.Behaviors;

namespace VelriRia.Behaviors
{
    public class CloseWindowBehavior : Behavior<Window>
    {
        public static readonly DependencyProperty CloseTriggerProperty = DependencyProperty.Register
            ("CloseTrigger", typeof(bool), typeof(CloseWindowBehavior), new PropertyMetadata(false, OnCloseTriggerChanged));
        public bool CloseTrigger
        {
            get { return (bool) GetValue(CloseTriggerProperty); }
            set { SetValue(CloseTriggerProperty, value); }
        }

        private static void OnCloseTriggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behavior = d as CloseWindowBehavior;
            behavior?.OnCloseTriggerChanged();
        }

        private void OnCloseTriggerChanged()
        {
            // The callback fires only on an actual change, so the flag must return to false before
            // a second true can close again.
            if (!CloseTrigger) return;
            AssociatedObject.Close();
        }
    }

}
