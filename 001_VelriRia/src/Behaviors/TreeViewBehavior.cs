/*
 * Runs a bound delete command when Delete is pressed while keyboard focus is inside the attached
 * items control, since KeyDown bubbles up to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace VelriRia.Behaviors
{
    public class TreeViewBehavior : Behavior<ItemsControl>
    {
        public static readonly DependencyProperty DeleteCommandProperty =
            DependencyProperty.Register("DeleteCommand", typeof(ICommand), typeof(TreeViewBehavior), new UIPropertyMetadata(null));

        public ICommand DeleteCommand
        {
            get { return (ICommand)GetValue(DeleteCommandProperty); }
            set { SetValue(DeleteCommandProperty, value); }
        }

        protected override void OnAttached()
        {
            base.AssociatedObject.KeyDown += (s, e) =>
            {
                // Checks the live keyboard state for Delete rather than the event's key, and runs
                // the command with a null parameter.
                if (Keyboard.IsKeyDown(Key.Delete) && DeleteCommand != null)
                {
                    DeleteCommand.Execute(null);
                }

            };
        }
    }
}
