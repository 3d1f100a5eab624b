/*
 * Adds multiple selection to a WPF TreeView through an attached SelectedItems property whose value
 * must be an IList that also raises collection-change notifications. Setting the property on a
 * TreeView builds one TreeViewSelectedItemBehavior for it, kept in a weak table keyed by the view.
 * The behavior cancels the TreeView's own single selection and keeps its own list of painted item
 * containers. It mirrors that list both ways: clicks add or remove data items in the bound list,
 * and changes to that list repaint the containers. GetViewItem and FindContainer map a data item
 * to its generated TreeViewItem by walking the container generators level by level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelriRia
{
    // To use this multiselect treeview, bind the attached property to a collection that raises change notifications,
    // e.g. an ObservableCollection:
    // CDTreeViewHelper.SelectedItems="{Binding Path=SelectedItems}"
    // it should preserve your selection even when the code is reviewing the items
    public class CDTreeViewHelper
    {
        /// <summary>
        /// Holds the per-tree state: the bound data list SelectedItems and the painted containers
        /// in SelectedTreeViewItems, which SynchronizeItems rebuilds from that list whenever either
        /// side changes.
        /// </summary>
        class TreeViewSelectedItemBehavior
        {
            TreeView View;
            IList SelectedItems;

            /// <summary>
            /// Containers currently painted as selected; since it is rebuilt from generated
            /// containers only, bound items without a container never appear here.
            /// </summary>
            private ObservableCollection<TreeViewItem> SelectedTreeViewItems = new ObservableCollection<TreeViewItem>();
            /// <summary>
            /// Foreground given to newly selected containers; the focus handlers switch it between
            /// black and the system highlight text brush.
            /// </summary>
            private SolidColorBrush ForegroundSelectedColor = Brushes.Black;

            public TreeViewSelectedItemBehavior(TreeView view, IList selectedItems)
            {
                View = view;

                view.SelectedItemChanged += (sender, e) =>
                    {
                        ChangeSelectedItem(e.NewValue);
                    };
                // Selected text turns black when the tree loses keyboard focus and takes the
                // system highlight text colour when it regains it, while the highlight background
                // stays.
                view.LostKeyboardFocus += (s, o) => { RefreshSelectedItems(Brushes.Black); };
                view.GotKeyboardFocus += (s, o) => { RefreshSelectedItems(SystemColors.HighlightTextBrush); };

                // Clicking anywhere in the tree gives it focus, which in turn runs the
                // GotKeyboardFocus handler above.
                view.MouseLeftButtonDown += (s, e) => { View.Focus(); };

                view.KeyDown += (s, e) =>
                {
                };

                // The bound list must also implement INotifyCollectionChanged; otherwise the cast
                // below throws InvalidCastException and no behavior is built.
                SelectedItems = selectedItems;
                ((INotifyCollectionChanged)SelectedItems).CollectionChanged += TreeViewSelectedItemBehavior_CollectionChanged;
                // Containers are created lazily, for example when a node is first expanded, so the
                // selection is repainted each time the generator finishes.
                view.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
            }

            void TreeViewSelectedItemBehavior_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                // A Reset, such as Clear on an ObservableCollection, carries no item list, so
                // every painted container is deselected; any other action rebuilds the painting
                // from the list.
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    ClearSelection();
                    return;
                }
                SynchronizeItems();
            }

            void ChangeSelectedItem(object p)
            {
                // The argument is the data item the TreeView just selected; when no generated
                // container is found, nothing changes.
                var item = CDTreeViewHelper.GetViewItem(View, p);
                if (item != null)
                {
                    // Since selection is handled by TreeView, do this to override its selection behavior
                    item.IsSelected = false;

                    // Left Ctrl toggles the clicked item and keeps the rest, and left Shift does
                    // the same here; a plain click clears everything first, so the item is no
                    // longer in the set and ChangeSelectedState selects it alone.
                    if (CtrlPressed)
                    {
                        ChangeSelectedState(item);
                    }
                    else if (ShiftPressed)
                    {
                        ChangeSelectedState(item);
                    }
                    else
                    {
                        ClearSelection();
                        ChangeSelectedState(item);
                    }
                    item.Focus();
                }
            }

            void ClearSelection()
            {
                // Deselect removes from SelectedTreeViewItems, and removing from SelectedItems
                // triggers SynchronizeItems, which clears and refills it; iterating a snapshot
                // keeps the foreach from walking a collection that changes under it and would
                // throw.
                var copy = new List<TreeViewItem>();
                foreach (var item in SelectedTreeViewItems)
                {
                    copy.Add(item);
                }
                foreach (var item in copy)
                {
                    Deselect(item);
                }
            }

            void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
            {
                // The test reads the tree's own generator, not the sender, so an event from a
                // child item's generator also resyncs once the top level is generated.
                if (View.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    for (int i = 0; i < View.Items.Count; i++)
                    {
                        TreeViewItem item = View.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                        if (item != null)
                        {
                            // Removing before adding keeps exactly one subscription per child
                            // generator, since this runs on every status change; only the
                            // containers of top-level items are hooked here.
                            item.ItemContainerGenerator.StatusChanged -= ItemContainerGenerator_StatusChanged;
                            item.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
                        }
                    }

                    SynchronizeItems();
                }
            }

            void SynchronizeItems()
            {
                // Every painted container is reset first, so items that have left SelectedItems
                // lose their highlight.
                foreach (var shown in SelectedTreeViewItems)
                {
                    shown.Background = Brushes.Transparent;
                    shown.Foreground = Brushes.Black;
                }
                SelectedTreeViewItems.Clear();
                foreach (var item in SelectedItems)
                {
                    var tvItem = CDTreeViewHelper.GetViewItem(View, item);
                    if (tvItem != null)
                    {
                        // The entry already comes from SelectedItems; canAdd false keeps this loop
                        // from adding to the list it is enumerating.
                        Select(tvItem, false);
                    }
                }
            }

            /// <summary>
            /// Only the left Ctrl and left Shift keys are checked; the right-hand keys behave like
            /// a plain click.
            /// </summary>
            bool CtrlPressed => Keyboard.IsKeyDown(Key.LeftCtrl);
            bool ShiftPressed => Keyboard.IsKeyDown(Key.LeftShift);

            void Deselect(TreeViewItem treeViewItem)
            {
                treeViewItem.Background = Brushes.Transparent;
                treeViewItem.Foreground = Brushes.Black;
                // Removing from SelectedItems raises CollectionChanged, so SynchronizeItems runs
                // before the next line and has already rebuilt SelectedTreeViewItems without this
                // container.
                if (SelectedItems.Contains(treeViewItem.DataContext))
                {
                    SelectedItems.Remove(treeViewItem.DataContext);
                }
                SelectedTreeViewItems.Remove(treeViewItem);
            }

            void ChangeSelectedState(TreeViewItem treeViewItem)
            {
                // Toggle: a container not yet painted is selected, one already painted is
                // deselected.
                if (!SelectedTreeViewItems.Contains(treeViewItem))
                {
                    Select(treeViewItem);
                }
                else
                {
                    Deselect(treeViewItem);
                }
            }

            /// <summary>
            /// Paints the container and records it; with canAdd true its DataContext is added to
            /// SelectedItems if absent, which raises CollectionChanged and resyncs all containers.
            /// </summary>
            void Select(TreeViewItem treeViewItem, bool canAdd = true)
            {
                treeViewItem.Background = SystemColors.HighlightBrush;
                treeViewItem.Foreground = ForegroundSelectedColor;
                if (!SelectedTreeViewItems.Contains(treeViewItem))
                {
                    SelectedTreeViewItems.Add(treeViewItem);
                }
                if (!SelectedItems.Contains(treeViewItem.DataContext))
                {
                    if (canAdd)
                        SelectedItems.Add(treeViewItem.DataContext);
                }
            }

            void RefreshSelectedItems(SolidColorBrush color)
            {
                // Stores the colour for later selections and repaints the current ones, leaving
                // backgrounds alone.
                ForegroundSelectedColor = color;
                foreach (var item in SelectedTreeViewItems)
                {
                    item.Foreground = ForegroundSelectedColor;
                }
            }
        }

        // making a map of treeviews to treeviewbehaviors is necessary; a weak one lets treeviews be released
        static ConditionalWeakTable<DependencyObject, TreeViewSelectedItemBehavior> behaviors = new ConditionalWeakTable<DependencyObject, TreeViewSelectedItemBehavior>();
        /// <summary>
        /// Attached property typed as object whose change callback builds the behavior; set or bind
        /// it on the TreeView to the list.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
        DependencyProperty.RegisterAttached("SelectedItems", typeof(object), typeof(CDTreeViewHelper), new UIPropertyMetadata(null, SelectedItemsChanged));
        public static object GetSelectedItems(DependencyObject obj)
        {
            return obj.GetValue(SelectedItemsProperty);
        }
        public static void SetSelectedItems(DependencyObject obj, object value)
        {
            obj.SetValue(SelectedItemsProperty, value);
        }
        static void SelectedItemsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is TreeView))
                return;
            // GetValue runs the factory only when the tree has no entry yet, so only the first
            // value set builds a behavior; later values, including null, leave the existing one in
            // place and are not bound.
            behaviors.GetValue(obj, o => new TreeViewSelectedItemBehavior(o as TreeView, (IList)e.NewValue));
        }

        /// Returns the item container 
        public static TreeViewItem GetViewItem(TreeView view, object item)
        {
            // top-level items first, then the nested levels below them
            var tvItem = (TreeViewItem)view.ItemContainerGenerator.ContainerFromItem(item);
            // Returns null when the item has no generated container anywhere, for example a child
            // of a node that was never expanded; the nested search stops at the first match.
            if (tvItem == null)
            {
                for (int i = 0; i < view.Items.Count; i++)
                {
                    var tvi = view.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                    if (tvi != null)
                    {
                        tvItem = FindContainer(tvi, item);
                        if (tvItem != null)
                            break;
                    }
                }
            }
            return tvItem;
        }

        private static TreeViewItem FindContainer(ItemsControl parent, object item)
        {
            // Checks this container's direct children first, then recurses into each generated
            // child in index order; children without a container are skipped, so their subtrees
            // are not searched.
            var found = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            if (found != null)
                return found;
            for (int i = 0; i < parent.Items.Count; i++)
            {
                var child = parent.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (child != null)
                {
                    found = FindContainer(child, item);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }
    }
}
