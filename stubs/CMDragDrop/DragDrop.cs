// Stand-in for the CMDragDrop drag-and-drop library, which no registry here serves: only the members this program calls.
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace CMDragDrop.Wpf
{
    /// <summary>
    /// Attached properties that make an items control a drag source (its items can be dragged
    /// out) and a drop target (drops are handed to its DropHandler, or to a DefaultDropHandler).
    /// Built on WPF's own drag and drop: the handler is asked with DragOver while the mouse moves,
    /// and on release with DragOver and then, if it accepts, Drop.
    /// </summary>
    public static class DragDrop
    {
        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);

        private const string DataFormat = "CMDragDrop.Wpf.DragInfo";
        private static readonly DefaultDropHandler DefaultHandler = new DefaultDropHandler();

        // The drag in this program, from mouse-down on an item until the drop ends.
        private static ItemsControl dragSource;
        private static object dragItem;
        private static Point dragStart;
        private static DragInfo currentDrag;
        private static DropTargetAdorner adorner;

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
                return;
            element.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove -= DragSource_PreviewMouseMove;
            element.PreviewMouseLeftButtonUp -= DragSource_PreviewMouseLeftButtonUp;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                element.PreviewMouseMove += DragSource_PreviewMouseMove;
                element.PreviewMouseLeftButtonUp += DragSource_PreviewMouseLeftButtonUp;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
                return;
            element.DragEnter -= DropTarget_DragOver;
            element.DragOver -= DropTarget_DragOver;
            element.DragLeave -= DropTarget_DragLeave;
            element.Drop -= DropTarget_Drop;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.DragEnter += DropTarget_DragOver;
                element.DragOver += DropTarget_DragOver;
                element.DragLeave += DropTarget_DragLeave;
                element.Drop += DropTarget_Drop;
            }
        }

        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragSource = null;
            dragItem = null;
            var itemsControl = sender as ItemsControl;
            var hit = e.OriginalSource as DependencyObject;
            // A press on a scroll bar scrolls; it never starts a drag.
            if (itemsControl == null || hit == null || !(hit is System.Windows.Media.Visual) || hit.GetVisualAncestorOrSelf<ScrollBar>() != null)
                return;
            var container = ItemsControl.ContainerFromElement(itemsControl, hit);
            if (container == null)
                return;
            dragSource = itemsControl;
            dragItem = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
            dragStart = e.GetPosition(itemsControl);
        }

        private static void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            dragSource = null;
            dragItem = null;
        }

        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (dragSource == null || !ReferenceEquals(sender, dragSource) || e.LeftButton != MouseButtonState.Pressed)
                return;
            var position = e.GetPosition(dragSource);
            if (Math.Abs(position.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var source = dragSource;
            var sourceCollection = source.ItemsSource ?? source.Items;
            currentDrag = new DragInfo(DraggedData(source, sourceCollection), sourceCollection);
            dragSource = null;
            dragItem = null;
            try
            {
                System.Windows.DragDrop.DoDragDrop(source, new DataObject(DataFormat, currentDrag), DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                currentDrag = null;
                RemoveAdorner();
            }
        }

        /// <summary>
        /// The pressed item; or, when it is one of several selected items, a list of them all (typed
        /// by the source's element type, in source order).
        /// </summary>
        private static object DraggedData(ItemsControl source, IEnumerable sourceCollection)
        {
            IList selected = (source as ListBox)?.SelectedItems ?? (source as MultiSelector)?.SelectedItems;
            if (selected == null || selected.Count < 2 || !selected.Contains(dragItem))
                return dragItem;
            var list = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(DefaultDropHandler.GetElementType(sourceCollection)));
            foreach (var item in selected.Cast<object>().OrderBy(i => source.Items.IndexOf(i)))
                list.Add(item);
            return list;
        }

        private static DropInfo MakeDropInfo(object sender, DragEventArgs e)
        {
            // A drag from another program carries only its data object.
            var dragInfo = e.Data.GetDataPresent(DataFormat) && currentDrag != null ? (IDragInfo)currentDrag : new DragInfo(e.Data, null);
            return new DropInfo((UIElement)sender, e, dragInfo);
        }

        private static IDropTarget HandlerOf(object sender)
        {
            return GetDropHandler((UIElement)sender) ?? DefaultHandler;
        }

        private static void DropTarget_DragOver(object sender, DragEventArgs e)
        {
            var dropInfo = MakeDropInfo(sender, e);
            HandlerOf(sender).DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            ShowAdorner((UIElement)sender, dropInfo);
            e.Handled = true;
        }

        private static void DropTarget_DragLeave(object sender, DragEventArgs e)
        {
            RemoveAdorner();
            e.Handled = true;
        }

        private static void DropTarget_Drop(object sender, DragEventArgs e)
        {
            RemoveAdorner();
            var dropInfo = MakeDropInfo(sender, e);
            var handler = HandlerOf(sender);
            handler.DragOver(dropInfo);
            if (dropInfo.Effects != DragDropEffects.None)
                handler.Drop(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        private static void ShowAdorner(UIElement target, DropInfo dropInfo)
        {
            if (dropInfo.Effects == DragDropEffects.None || dropInfo.DropTargetAdorner == null)
            {
                RemoveAdorner();
                return;
            }
            if (adorner != null && adorner.GetType() == dropInfo.DropTargetAdorner && adorner.AdornedElement == target)
            {
                adorner.DropInfo = dropInfo;
                adorner.InvalidateVisual();
                return;
            }
            RemoveAdorner();
            var layer = AdornerLayer.GetAdornerLayer(target);
            if (layer == null)
                return;
            adorner = (DropTargetAdorner)Activator.CreateInstance(dropInfo.DropTargetAdorner, target, dropInfo);
            layer.Add(adorner);
        }

        private static void RemoveAdorner()
        {
            if (adorner == null)
                return;
            AdornerLayer.GetAdornerLayer(adorner.AdornedElement)?.Remove(adorner);
            adorner = null;
        }

        private static T GetVisualAncestorOrSelf<T>(this DependencyObject d) where T : class
        {
            return d as T ?? Utilities.VisualTreeExtensions.GetVisualAncestor<T>(d);
        }
    }
}
