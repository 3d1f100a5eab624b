/*
 * Adds two opt-in TextBox features controlled by bindable flags: it selects all text when the box
 * gains keyboard focus, and it moves focus to the next control once input fills the box. Both
 * handlers are subscribed in OnAttached and read the flags when each event fires, so the flags can
 * change after attaching.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Xaml.Behaviors;

namespace VelriRia.Behaviors
{
    public class TextBoxBehavior : Behavior<TextBox>
    {
        public static readonly DependencyProperty SelectOnFocusProperty =
            DependencyProperty.Register("SelectOnFocus", typeof(bool), typeof(TextBoxBehavior), new UIPropertyMetadata(false));

        public static readonly DependencyProperty AutoTabProperty =
            DependencyProperty.Register("AutoTab", typeof(bool), typeof(TextBoxBehavior), new UIPropertyMetadata(false));

        public bool SelectOnFocus
        {
            get { return (bool)GetValue(SelectOnFocusProperty); }
            set { SetValue(SelectOnFocusProperty, value); }
        }

        public bool AutoTab
        {
            get { return (bool)GetValue(AutoTabProperty); }
            set { SetValue(AutoTabProperty, value); }
        }

        protected override void OnAttached()
        {
            this.AssociatedObject.PreviewGotKeyboardFocus += (s, e) =>
            {
                if (this.SelectOnFocus)
                {
                    var selectAll = new System.Action(() => this.AssociatedObject.SelectAll());
                    // Posting at ContextIdle delays the selection until pending dispatcher work at
                    // higher priorities has run.
                    this.AssociatedObject.Dispatcher.BeginInvoke(selectAll, DispatcherPriority.ContextIdle);
                }
            };

            this.AssociatedObject.TextChanged += (s, e) =>
            {
                // Example: with MaxLength 5, typing the fifth character leaves Text.Length 5 and
                // SelectionStart 5, so focus moves on. Editing earlier in a full box leaves the
                // caret before 5, so focus stays.
                if (this.AutoTab && this.AssociatedObject.Text.Length == this.AssociatedObject.MaxLength
                    && this.AssociatedObject.SelectionStart == this.AssociatedObject.MaxLength)
                {
                    this.AssociatedObject.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            };
        }
    }
}
