// Stand-in for the CMDragDrop drag-and-drop library, which no registry here serves: only the members this program calls.
using System;
using System.Collections;
using System.Windows;

namespace CMDragDrop.Wpf
{
    /// <summary>Decides what a drop onto a target does, and does it.</summary>
    public interface IDropTarget
    {
        /// <summary>Sets dropInfo.Effects (None refuses) and, if wanted, dropInfo.DropTargetAdorner.</summary>
        void DragOver(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }

    /// <summary>Where a drag came from.</summary>
    public interface IDragInfo
    {
        /// <summary>The dragged item, or a list of the dragged items, or for a drag from another program its data object.</summary>
        object Data { get; }

        /// <summary>The collection the items were dragged from; null for a drag from another program.</summary>
        IEnumerable SourceCollection { get; }
    }

    /// <summary>What is dragged and where it would land.</summary>
    public interface IDropInfo
    {
        object Data { get; }

        IDragInfo DragInfo { get; }

        /// <summary>The item under the mouse, or null.</summary>
        object TargetItem { get; }

        /// <summary>The target's items: its ItemsSource, else its Items.</summary>
        IEnumerable TargetCollection { get; }

        /// <summary>The index in TargetCollection where the data would be inserted.</summary>
        int InsertIndex { get; }

        DragDropEffects Effects { get; set; }

        /// <summary>The adorner type shown on the target while dragging over it (see DropTargetAdorners); null for none.</summary>
        Type DropTargetAdorner { get; set; }
    }
}
