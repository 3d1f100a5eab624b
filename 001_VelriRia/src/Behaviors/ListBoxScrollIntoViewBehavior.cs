/*
 * Scrolls a list box so its newly selected item is visible. The scroll waits on a one-shot timer
 * and is then posted back to the UI thread. The handler is hooked on attach and unhooked on
 * detach.
 */
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;
using System.Timers;

namespace VelriRia.Behaviors
{
    public class ListBoxScrollIntoViewBehavior : Behavior<ListBox>
    {
        private delegate void MyDelegate();
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.SelectionChanged += AssociatedObject_SelectionChanged;
        }

        private void AssociatedObject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox)
            {
                var _Grid = sender as ListBox;
                if (_Grid.SelectedItem != null)
                {
                    // A new one-shot one-second timer starts on each selection change. Elapsed
                    // runs off the UI thread, hence the dispatcher hop. SelectedItem is read when
                    // the timer fires, so each pending timer scrolls to whatever is selected at
                    // that moment.
                    var timer = new Timer(1000) { AutoReset = false };
                    timer.Elapsed += (s, ev) =>
                    {
                        _Grid.Dispatcher.InvokeAsync(new System.Action(() =>
                        {
                            _Grid.UpdateLayout();
                            _Grid.ScrollIntoView(_Grid.SelectedItem);
                        }));
                    };
                    timer.Start();
                }
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.SelectionChanged -= AssociatedObject_SelectionChanged;
        }

    }
}
