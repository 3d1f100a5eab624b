// Stand-in for the CMDragDrop drag-and-drop library, which no registry here serves: only the members this program calls.
using System.Windows;
using System.Windows.Media;

namespace CMDragDrop.Wpf.Utilities
{
    public static class VisualTreeExtensions
    {
        /// <summary>The nearest ancestor of type T in the visual tree, or null.</summary>
        public static T GetVisualAncestor<T>(this DependencyObject d) where T : class
        {
            var parent = VisualTreeHelper.GetParent(d);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        /// <summary>The first descendant of type T in the visual tree, depth first, or null.</summary>
        public static T GetVisualDescendent<T>(this DependencyObject d) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var child = VisualTreeHelper.GetChild(d, i);
                var found = child as T ?? child.GetVisualDescendent<T>();
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
