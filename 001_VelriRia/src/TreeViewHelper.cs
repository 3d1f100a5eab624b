/*
 * Adds Ctrl, Shift and Ctrl+Shift multiple selection to a WPF TreeView through attached
 * properties. Setting SelectedItems on a TreeView creates one TreeViewSelectedItemBehavior for
 * that tree, which listens to focus and left-button events and marks TreeViewItem containers with
 * IsItemSelected. Each change of IsItemSelected walks up to the owning TreeView and adds or
 * removes the item's Header in the bound list, so the list and the highlighted containers stay in
 * step. A private StartItem property on the TreeView holds the anchor for range selection. Only
 * containers the ItemContainerGenerator has produced take part in lookups, deselection and range
 * walks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelriRia {
    public class TreeViewHelper {
        /// <summary>
        /// Weak keys let each TreeView keep one behavior for its lifetime without the table holding
        /// the view alive; later SelectedItems assignments reuse it.
        /// </summary>
        static ConditionalWeakTable<DependencyObject, TreeViewSelectedItemBehavior> behaviors = new ConditionalWeakTable<DependencyObject, TreeViewSelectedItemBehavior>();
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.RegisterAttached(
                "SelectedItems",
                typeof(IList),
                typeof(TreeViewHelper),
                new UIPropertyMetadata(null, SelectedItemsChanged)
            );

        public static IList GetSelectedItems(DependencyObject obj) {
            return (IList)obj.GetValue(SelectedItemsProperty);
        }

        public static void SetSelectedItems(DependencyObject obj, IList value) {
            obj.SetValue(SelectedItemsProperty, value);
        }

        /// <summary>
        /// The behavior's constructor hooks the events, so GetValue's factory runs only on the
        /// first assignment for a tree; every assignment, null included, resyncs the highlighted
        /// containers.
        /// </summary>
        private static void SelectedItemsChanged(
            DependencyObject obj,
            DependencyPropertyChangedEventArgs e
        ) {
            if (!(obj is TreeView))
                return;

            var view = behaviors.GetValue(obj, o => new TreeViewSelectedItemBehavior(o as TreeView));
            view.SynchronizeItems((IList)e.NewValue);
        }

        public static readonly DependencyProperty IsItemSelectedProperty =
            DependencyProperty.RegisterAttached(
                "IsItemSelected",
                typeof(bool),
                typeof(TreeViewHelper),
                new PropertyMetadata(false, OnIsItemSelectedPropertyChanged)
            );

        public static bool GetIsItemSelected(TreeViewItem element) {
            return (bool)element.GetValue(IsItemSelectedProperty);
        }

        /// <summary>
        /// Selection is painted directly onto the container: HighlightBrush with white text when
        /// selected, Transparent with black text otherwise. Setting IsItemSelectedProperty any
        /// other way, such as through a binding, changes the value but not these brushes; a null
        /// element is ignored.
        /// </summary>
        public static void SetIsItemSelected(TreeViewItem element, bool value) {
            if (element == null)
                return;

            element.SetValue(IsItemSelectedProperty, value);
            if (value) {
                element.Background = SystemColors.HighlightBrush;
                element.Foreground = Brushes.White;
            } else {
                element.Background = Brushes.Transparent;
                element.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Mirrors the flag into the tree's SelectedItems by Header, which for a data-bound tree is
        /// the data item. Contains guards against adding the same header twice, and IList.Remove
        /// drops only the first equal entry. Items outside a TreeView, or trees without a
        /// SelectedItems list, are skipped.
        /// </summary>
        private static void OnIsItemSelectedPropertyChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e
        ) {
            var item = d as TreeViewItem;
            var treeView = TreeViewSelectedItemBehavior.FindTreeView(item);
            if (item == null || treeView == null) {
                return;
            }

            var selecteditems = GetSelectedItems(treeView);
            if (selecteditems == null) {
                return;
            }
            if (GetIsItemSelected(item)) {
                if (!selecteditems.Contains(item.Header)) {
                    selecteditems.Add(item.Header);
                }
            } else {
                selecteditems.Remove(item.Header);
            }
        }

        /// <summary>
        /// Anchor for Shift range selection, stored per TreeView; single selection sets it, and so
        /// does turning an item on with Ctrl.
        /// </summary>
        private static readonly DependencyProperty StartItemProperty =
            DependencyProperty.RegisterAttached(
                "StartItem",
                typeof(TreeViewItem),
                typeof(TreeViewHelper)
            );

        /// <summary>
        /// Searches the root containers and then the children of each root container, and no
        /// deeper; a grandchild of a root item, or an item whose container has not been generated,
        /// gives null.
        /// </summary>
        public static TreeViewItem GetViewItem(TreeView view, Object item) {
            var treeItem = (TreeViewItem)view.ItemContainerGenerator.ContainerFromItem(item);
            if (treeItem == null) {
                for (int i = 0; i < view.Items.Count; i++) {
                    var tvi = view.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                    if (tvi != null) {
                        treeItem = (TreeViewItem)tvi.ItemContainerGenerator.ContainerFromItem(item);
                        if (treeItem != null) {
                            break;
                        }
                    }
                }
            }
            return treeItem;
        }

        private class TreeViewSelectedItemBehavior {
            TreeView View;
            IList SelectedItems;
            ObservableCollection<TreeViewItem> SelectedTreeViewItems = new System.Collections.ObjectModel.ObservableCollection<TreeViewItem>();
            SolidColorBrush ForegroundSelectedColor = Brushes.Black;

            public TreeViewSelectedItemBehavior(TreeView view) {
                View = view;
                View.GotFocus += OnTreeViewItemGotFocus;
                View.PreviewMouseLeftButtonDown += OnTreeViewItemPreviewMouseDown;
                View.PreviewMouseLeftButtonUp += OnTreeViewItemPreviewMouseUp;
            }

            /// <summary>
            /// The list is copied first because DeSelectAllItems fires
            /// OnIsItemSelectedPropertyChanged, which removes headers from this same list. Each
            /// copied item whose container GetViewItem finds is then reselected without clearing,
            /// which puts its header back.
            /// </summary>
            public void SynchronizeItems(IList newSelectedItems) {
                SelectedItems = newSelectedItems;

                // Unselect all existing items
                var selectedTreeViewItemsClone = new List<Object>();
                if (SelectedItems != null) {
                    foreach (Object item in SelectedItems) {
                        selectedTreeViewItemsClone.Add(item);
                    }
                }
                DeSelectAllItems(View, null);

                // Select all items based on the new collection
                foreach (var itemSource in selectedTreeViewItemsClone) {
                    var treeItem = GetViewItem(View, itemSource);
                    if (treeItem != null)
                        SelectSingleItem(View, treeItem, false);
                }
            }

            #region TreeViewSelectedItemProperty
            static TreeViewItem GetStartItem(TreeView element) {
                return (TreeViewItem)element.GetValue(StartItemProperty);
            }

            static void SetStartItem(TreeView element, TreeViewItem value) {
                element.SetValue(StartItemProperty, value);
            }

            #endregion

            /// <summary>
            /// Shared by every tree using this helper: the item pressed while already selected,
            /// whose selection waits for a mouse-up over the same item. Each GotFocus clears it.
            /// </summary>
            static TreeViewItem _selectTreeViewItemOnMouseUp;

            static void OnTreeViewItemGotFocus(object sender, RoutedEventArgs e) {
                _selectTreeViewItemOnMouseUp = null;

                if (e.OriginalSource is TreeView) {
                    return;
                }
                var focusItem = FindTreeViewItem(e.OriginalSource as DependencyObject);

                // Unless exactly Ctrl is held, pressing an item that is already selected leaves
                // the current selection alone until release, so one of several selected items can
                // be pressed without collapsing the selection at once.
                if (Mouse.LeftButton == MouseButtonState.Pressed
                    && focusItem != null
                    && GetIsItemSelected(focusItem) // focusItem is currently selected
                    && Keyboard.Modifiers != ModifierKeys.Control) {
                    // do not select the foccus item now, wait until mouse is up.
                    _selectTreeViewItemOnMouseUp = focusItem;
                    return;
                }
                SelectItems(focusItem, sender as TreeView);
            }

            private static void SelectItems(TreeViewItem treeViewItem, TreeView treeView) {
                if (treeViewItem != null && treeView != null) {
                    // Ctrl+Shift is tested by masking, so extra modifiers such as Alt still count;
                    // Ctrl alone and Shift alone need an exact match, so Ctrl+Alt, for example,
                    // falls through to single selection.
                    if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift)) //Both Ctrl and Shift key presed.
                        SelectMultipleItemsContinuously(treeView, treeViewItem, true);
                    else if (Keyboard.Modifiers == ModifierKeys.Control) //ctrl key presed.
                        SelectMultipleItemsRandomly(treeView, treeViewItem);
                    else if (Keyboard.Modifiers == ModifierKeys.Shift) //shift key presed.
                        SelectMultipleItemsContinuously(treeView, treeViewItem);
                    else {
                        SelectSingleItem(treeView, treeViewItem);
                    }
                }
            }

            static void OnTreeViewItemPreviewMouseDown(object sender, MouseEventArgs e) {
                var treeViewItem = FindTreeViewItem(e.OriginalSource as DependencyObject);
                // Calling the focus handler here means a press on the already focused item still
                // updates or defers its selection.
                if (treeViewItem != null && treeViewItem.IsFocused) {
                    // GotFocus event will not occur.
                    OnTreeViewItemGotFocus(sender, e);
                }
            }

            static void OnTreeViewItemPreviewMouseUp(object sender, MouseButtonEventArgs e) {
                var treeViewItem = FindTreeViewItem(e.OriginalSource as DependencyObject);
                // Applies the deferred selection only when the button is released over the item
                // that was pressed; with nothing pending, a release off any item also matches
                // null, which SelectItems ignores.
                if (treeViewItem == _selectTreeViewItemOnMouseUp) {
                    SelectItems(treeViewItem, sender as TreeView);
                }
            }

            /// <summary>
            /// Walks visual parents from the event source up to the nearest TreeViewItem; a null or
            /// non-visual start, such as a ContentElement, ends the walk with null.
            /// </summary>
            public static TreeViewItem FindTreeViewItem(DependencyObject dependencyObject) {
                if ((dependencyObject is Visual) || (dependencyObject is System.Windows.Media.Media3D.Visual3D)) {
                    var treeViewItem = dependencyObject as TreeViewItem;
                    if (treeViewItem != null)
                        return treeViewItem;
                    return FindTreeViewItem(VisualTreeHelper.GetParent(dependencyObject));
                }
                return null;
            }

            /// <summary>
            /// When requested, deselection happens before the new item is marked, so its header is
            /// the only one added back; the item also becomes the range anchor.
            /// </summary>
            static void SelectSingleItem(TreeView treeView, TreeViewItem treeViewItem, bool deselectAll = true) {
                if (deselectAll)
                    DeSelectAllItems(treeView, null);
                SetIsItemSelected(treeViewItem, true);
                SetStartItem(treeView, treeViewItem);
            }

            /// <summary>
            /// Only one argument is used: a non-null treeView starts at the root items, otherwise
            /// treeViewItem's children are walked. Recursion follows generated containers only, so
            /// items under a never-expanded node keep their flag.
            /// </summary>
            static void DeSelectAllItems(TreeView treeView, TreeViewItem treeViewItem) {
                if (treeView != null) {
                    for (int i = 0; i < treeView.Items.Count; i++) {
                        var TVI = treeView.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                        if (TVI != null) {
                            TreeViewHelper.SetIsItemSelected(TVI, false);
                            DeSelectAllItems(null, TVI);
                        }
                    }
                } else {
                    for (int i = 0; i < treeViewItem.Items.Count; i++) {
                        var TVI = treeViewItem.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                        if (TVI != null) {
                            TreeViewHelper.SetIsItemSelected(TVI, false);
                            DeSelectAllItems(null, TVI);
                        }
                    }
                }
            }

            /// <summary>
            /// Climbs visual parents until a TreeView or the root is reached; a null input gives
            /// null.
            /// </summary>
            public static TreeView FindTreeView(DependencyObject dependencyObject) {
                if (dependencyObject == null) return null;

                var treeView = dependencyObject as TreeView;

                return treeView ?? FindTreeView(VisualTreeHelper.GetParent(dependencyObject));
            }

            /// <summary>
            /// Reached only when exactly Ctrl is held; it flips the clicked item. An item turned on
            /// becomes the anchor, and one turned off leaves the anchor where it was.
            /// </summary>
            static void SelectMultipleItemsRandomly(TreeView treeView, TreeViewItem treeViewItem) {
                // Inverse item in TreeViewHelper.IsItemSelectedProperty
                TreeViewHelper.SetIsItemSelected(treeViewItem, !GetIsItemSelected(treeViewItem));

                // Inverse the selected start item.
                if (GetStartItem(treeView) == null || (Keyboard.Modifiers == ModifierKeys.Control)) {
                    if (GetIsItemSelected(treeViewItem))
                        SetStartItem(treeView, treeViewItem);
                } else {
                    if (TreeViewHelper.GetSelectedItems(treeView).Count == 0)
                        SetStartItem(treeView, null);
                }
            }

            /// <summary>
            /// Without an anchor nothing happens, and clicking the anchor itself falls back to
            /// single selection. Otherwise the generated containers are flattened parents-first,
            /// and a flag flips at each endpoint. Example with A, B, C, D, E, anchor B and a click
            /// on D: A is cleared, B turns the flag on, C is selected, D turns it off and is
            /// selected, and E is cleared. With Ctrl+Shift, A and E keep their state. The anchor
            /// stays B, so the next Shift click extends from B again.
            /// </summary>
            static void SelectMultipleItemsContinuously(TreeView treeView, TreeViewItem treeViewItem, bool shiftControl = false) {
                // Try find out start treeview item
                var startTreeViewItem = GetStartItem(treeView);

                if (startTreeViewItem != null) {
                    if (startTreeViewItem == treeViewItem) {
                        SelectSingleItem(treeView, treeViewItem);
                        return;
                    }

                    // Recover all treeview items. 
                    var AllItems = new List<TreeViewItem>();
                    GetAllItems(treeView, null, AllItems);

                    var select = false;
                    foreach (var item in AllItems) {
                        if (item == treeViewItem || item == startTreeViewItem) {
                            select = !select;
                            TreeViewHelper.SetIsItemSelected(item, true);
                        } else {
                            if (@select) {
                                TreeViewHelper.SetIsItemSelected(item, true);
                            } else {
                                if (!shiftControl) {
                                    TreeViewHelper.SetIsItemSelected(item, false);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Uses the same two-mode recursion as DeSelectAllItems, appending each container
            /// before its children so the list is in depth-first order.
            /// </summary>
            private static void GetAllItems(TreeView treeView, TreeViewItem treeViewItem, ICollection<TreeViewItem> allItems) {
                if (treeView != null) {
                    for (int i = 0; i < treeView.Items.Count; i++) {
                        var TVI = treeView.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                        if (TVI != null) {
                            allItems.Add(TVI);
                            GetAllItems(null, TVI, allItems);
                        }
                    }
                } else {
                    for (int i = 0; i < treeViewItem.Items.Count; i++) {
                        var TVI = treeViewItem.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                        if (TVI != null) {
                            allItems.Add(TVI);
                            GetAllItems(null, TVI, allItems);
                        }
                    }
                }
            }
        }
    }
}
