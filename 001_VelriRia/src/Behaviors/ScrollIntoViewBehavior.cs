/*
 * Keeps a data grid's selected row visible. Each selection change to a non-null item queues a
 * layout update and a scroll to that item on the dispatcher. The subscription is made on attach
 * and removed on detach.
 */
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace VelriRia.Behaviors
{
    public class ScrollIntoViewBehavior : Behavior<DataGrid>
    {
        private delegate void MyDelegate();
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.SelectionChanged += AssociatedObject_SelectionChanged;
        }

        private void AssociatedObject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is DataGrid)
            {
                var _Grid = sender as DataGrid;
                if (_Grid.SelectedItem != null)
                {
                    // BeginInvoke defers the scroll until the current selection handling finishes,
                    // and UpdateLayout brings layout up to date before ScrollIntoView.
                    _Grid.Dispatcher.BeginInvoke(new MyDelegate(() =>
                    {
                        _Grid.UpdateLayout();
                        _Grid.ScrollIntoView(_Grid.SelectedItem);
                    }));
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
