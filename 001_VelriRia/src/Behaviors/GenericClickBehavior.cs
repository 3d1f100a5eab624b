/*
 * Runs a bound command whenever the left mouse button goes down on the attached element. It uses
 * the tunneling preview event, so it sees the press before child controls handle it. The element
 * is cached on attach and the handler is removed on detach.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Input;

namespace VelriRia.Behaviors
{
    public class GenericClickBehavior : Behavior<UIElement>
    {
        protected override void OnAttached()
        {
            _AssociatedUIElement = AssociatedObject;

            _AssociatedUIElement.PreviewMouseLeftButtonDown += _AssociatedUIElement_PreviewMouseLeftButtonDown;
        }

        private void _AssociatedUIElement_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_AssociatedUIElement != null)
            {
                // The command runs with a null parameter, and CanExecute is not consulted.
                var command = GetValue(ClickCommandProperty) as ICommand;
                if (command != null)
                    command.Execute(null);
            }
        }

        protected override void OnDetaching()
        {
            _AssociatedUIElement.PreviewMouseLeftButtonDown -= _AssociatedUIElement_PreviewMouseLeftButtonDown;
        }

        private UIElement _AssociatedUIElement;

        public ICommand ClickCommand
        {
            get { return (ICommand)GetValue(ClickCommandProperty); }
            set { SetValue(ClickCommandProperty, value); }
        }

        public static readonly DependencyProperty ClickCommandProperty =
            DependencyProperty.Register("ClickCommand", typeof(object), typeof(GenericClickBehavior), new PropertyMetadata(null));
    }
}
