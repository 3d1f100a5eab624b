// Stand-in for the CMDragDrop drag-and-drop library, which no registry here serves: only the members this program calls.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CMDragDrop.Wpf
{
    public class DragInfo : IDragInfo
    {
        public DragInfo(object data, IEnumerable sourceCollection)
        {
            Data = data;
            SourceCollection = sourceCollection;
        }

        public object Data { get; }

        public IEnumerable SourceCollection { get; }
    }

    /// <summary>
    /// Works out, from the mouse position over an items control, the item under the mouse and the
    /// index a drop would go to: before that item over its first half, after it over its second.
    /// </summary>
    public class DropInfo : IDropInfo
    {
        public DropInfo(UIElement visualTarget, DragEventArgs e, IDragInfo dragInfo)
        {
            DragInfo = dragInfo;
            Data = dragInfo.Data;

            if (visualTarget is ItemsControl itemsControl)
            {
                TargetCollection = itemsControl.ItemsSource ?? itemsControl.Items;
                InsertIndex = itemsControl.Items.Count;
                var hit = itemsControl.InputHitTest(e.GetPosition(itemsControl)) as DependencyObject;
                var container = hit == null ? null : ItemsControl.ContainerFromElement(itemsControl, hit) as FrameworkElement;
                if (container != null)
                {
                    TargetContainer = container;
                    TargetItem = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
                    IsHorizontal = VisualTreeHelper.GetParent(container) is Panel panel && IsHorizontalPanel(panel);
                    var position = e.GetPosition(container);
                    InsertAfter = IsHorizontal ? position.X > container.ActualWidth / 2 : position.Y > container.ActualHeight / 2;
                    InsertIndex = itemsControl.ItemContainerGenerator.IndexFromContainer(container) + (InsertAfter ? 1 : 0);
                }
            }
        }

        public object Data { get; }

        public IDragInfo DragInfo { get; }

        public object TargetItem { get; }

        public IEnumerable TargetCollection { get; }

        public int InsertIndex { get; }

        public DragDropEffects Effects { get; set; } = DragDropEffects.None;

        public Type DropTargetAdorner { get; set; }

        /// <summary>The item container under the mouse, or null.</summary>
        public FrameworkElement TargetContainer { get; }

        /// <summary>Whether the items are laid out left to right.</summary>
        public bool IsHorizontal { get; }

        /// <summary>Whether the drop goes after TargetContainer rather than before it.</summary>
        public bool InsertAfter { get; }

        private static bool IsHorizontalPanel(Panel panel)
        {
            if (panel is StackPanel stackPanel)
                return stackPanel.Orientation == Orientation.Horizontal;
            if (panel is VirtualizingStackPanel virtualizingStackPanel)
                return virtualizingStackPanel.Orientation == Orientation.Horizontal;
            if (panel is WrapPanel wrapPanel)
                return wrapPanel.Orientation == Orientation.Horizontal;
            return false;
        }
    }
}
