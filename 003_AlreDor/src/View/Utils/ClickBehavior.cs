/*
 * Keeps an ActiveSelection property in step with a multi-select ListView. A plain click on a
 * selected item that is not yet active is swallowed in the preview stage and only makes that item
 * active, so the rest of the selection survives. When the active item drops out of the selection,
 * the first selected item becomes active, and when nothing is selected the property is cleared.
 * Each non-null new value is scrolled into view.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;

namespace AlreDor.View.Utils {
    /// <summary>
    /// This will fix the issue that when a listviewitem in a multiselect listview is already selected 
    /// and the user clicks on it without shift / ctrl, the rest of the items will deselect. 
    /// This behavior will bind to the active (last clicked) item in the multiselect.
    /// </summary>
    public class ClickBehavior : Behavior<ListView> {
        public static readonly DependencyProperty ActiveSelectionProperty = DependencyProperty.Register("ActiveSelection", typeof(object), typeof(ClickBehavior), new PropertyMetadata(ActiveSelectionPropertyChangedCallback));


        /// <summary>
        /// This is set in OnAttached and used by both handlers and the change callback.
        /// </summary>
        private ListView _AssociatedListView;
        protected override void OnAttached() {
            this._AssociatedListView = this.AssociatedObject;
            this._AssociatedListView.PreviewMouseLeftButtonDown += _AssociatedListView_PreviewMouseLeftButtonDown;
            this._AssociatedListView.SelectionChanged += _AssociatedListView_SelectionChanged;
        }
       

        private void _AssociatedListView_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // For example, with A and B selected and A active, deselecting A makes B active, since
            // B is then the first remaining item.
            if (!_AssociatedListView.SelectedItems.Contains(this.ActiveSelection)) {
                if (_AssociatedListView.SelectedItems.Count > 0) {
                    var selection = this._AssociatedListView.SelectedItems[0];
                    this.SetValue(ActiveSelectionProperty, selection);

                }
            }

            // This runs after the block above, so an empty selection always ends with no active
            // item.
            if(_AssociatedListView.SelectedItems.Count == 0) this.SetValue(ActiveSelectionProperty, null);
        }

        private void _AssociatedListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var listViewItem = FindListViewItem(e.OriginalSource as DependencyObject);
            if (listViewItem != null
                && listViewItem.IsSelected
                && (Keyboard.Modifiers & ModifierKeys.Shift) == 0
                && (Keyboard.Modifiers & ModifierKeys.Control) == 0) {
                // When the item is already active, the click is not handled, so the ListView
                // processes it as a normal click.
                if (this.GetValue(ActiveSelectionProperty) != listViewItem.Content) {
                    this.SetValue(ActiveSelectionProperty, listViewItem.Content);
                    // Handling the preview event keeps the ListView from acting on the click, so
                    // the other selected items stay selected.
                    e.Handled = true;
                }
            }
        }

        protected override void OnDetaching() {
            this._AssociatedListView.PreviewMouseLeftButtonDown -= _AssociatedListView_PreviewMouseLeftButtonDown;
            this._AssociatedListView.SelectionChanged -= _AssociatedListView_SelectionChanged;
        }

        public static ListViewItem FindListViewItem(DependencyObject dependencyObject) {
            // Walks up the visual tree from the clicked element. A non-visual element such as a
            // content element, or the null parent above the root, ends the walk with null.
            if (!(dependencyObject is Visual) && !(dependencyObject is System.Windows.Media.Media3D.Visual3D)) {
                return null;
            }

            var listViewItem = dependencyObject as ListViewItem;
            if (listViewItem != null) {
                return listViewItem;
            }

            return FindListViewItem(VisualTreeHelper.GetParent(dependencyObject));
        }

        public object ActiveSelection {
            get { return this.GetValue(ActiveSelectionProperty); }
            set { this.SetValue(ActiveSelectionProperty, value); }
        }

        public static void ActiveSelectionPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var clickBehavior = d as ClickBehavior;
            if (clickBehavior != null && e.NewValue != null) {
                // The scroll is queued on the dispatcher rather than called now, so it runs after
                // the current property change and its handlers finish.
                clickBehavior.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() => clickBehavior._AssociatedListView.ScrollIntoView(e.NewValue)));
            }
        }
    }
}
