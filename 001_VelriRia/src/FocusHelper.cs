/*
 * Moves logical focus from an element to its nearest focusable logical ancestor within the
 * element's focus scope; if no ancestor is focusable, null becomes the scope's focused element.
 */
using System.Windows;
using System.Windows.Input;

namespace VelriRia
{
    public static class FocusHelper
    {
        public static void MoveFocusToParent(this FrameworkElement element)
        {
            FrameworkElement parent = (FrameworkElement)element.Parent;
            while (parent != null && parent is IInputElement && !((IInputElement)parent).Focusable)
            {
                parent = (FrameworkElement)parent.Parent;
            }

            DependencyObject scope = FocusManager.GetFocusScope(element);
            FocusManager.SetFocusedElement(scope, parent);
        }
    }
}
