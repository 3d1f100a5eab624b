// Stand-in for the CMDragDrop drag-and-drop library, which no registry here serves: only the members this program calls.
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CMDragDrop.Wpf
{
    /// <summary>The adorners a drop handler can ask for in IDropInfo.DropTargetAdorner.</summary>
    public static class DropTargetAdorners
    {
        /// <summary>A frame around the item under the mouse.</summary>
        public static Type Highlight => typeof(DropTargetHighlightAdorner);

        /// <summary>A line where the data would be inserted.</summary>
        public static Type Insert => typeof(DropTargetInsertionAdorner);
    }

    /// <summary>Drawn over a drop target while something is dragged over it.</summary>
    public abstract class DropTargetAdorner : Adorner
    {
        protected DropTargetAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement)
        {
            DropInfo = dropInfo;
            IsHitTestVisible = false;
        }

        public DropInfo DropInfo { get; set; }

        protected static readonly Pen Pen = new Pen(SystemColors.HighlightBrush, 2);

        /// <summary>The bounds of the item under the mouse, in the adorned element's coordinates.</summary>
        protected Rect? TargetBounds()
        {
            var container = DropInfo?.TargetContainer;
            if (container == null || !container.IsDescendantOf(AdornedElement))
                return null;
            return container.TransformToAncestor(AdornedElement).TransformBounds(new Rect(container.RenderSize));
        }
    }

    public class DropTargetHighlightAdorner : DropTargetAdorner
    {
        public DropTargetHighlightAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement, dropInfo)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var bounds = TargetBounds();
            if (bounds.HasValue)
                drawingContext.DrawRectangle(null, Pen, bounds.Value);
        }
    }

    public class DropTargetInsertionAdorner : DropTargetAdorner
    {
        public DropTargetInsertionAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement, dropInfo)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var bounds = TargetBounds();
            if (!bounds.HasValue)
                return;
            var b = bounds.Value;
            if (DropInfo.IsHorizontal)
            {
                double x = DropInfo.InsertAfter ? b.Right : b.Left;
                drawingContext.DrawLine(Pen, new Point(x, b.Top), new Point(x, b.Bottom));
            }
            else
            {
                double y = DropInfo.InsertAfter ? b.Bottom : b.Top;
                drawingContext.DrawLine(Pen, new Point(b.Left, y), new Point(b.Right, y));
            }
        }
    }
}
