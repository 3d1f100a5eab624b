/*
 * Gives logical and keyboard focus to the element it is attached to when triggered, and for a
 * TextBox also selects all of its text.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VelriRia.Behaviors
{
    public class TakeFocusAction : TriggerAction<UIElement>
    {
        protected override void Invoke(object parameter)
        {
            AssociatedObject.Focus();
            Keyboard.Focus(AssociatedObject);
            if (this.AssociatedObject is TextBox)
            {
                var selectAll = new Action(() => (this.AssociatedObject as TextBox).SelectAll());
                // The selection is queued on the dispatcher, so it runs after the current focus
                // handling has completed.
                this.AssociatedObject.Dispatcher.BeginInvoke(selectAll, DispatcherPriority.Normal);
            }
        }
    }
}
