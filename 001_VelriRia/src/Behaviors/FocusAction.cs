/*
 * Moves logical and keyboard focus to a target element when its trigger fires, optionally after a
 * short delay. If the target is not yet a UIElement when invoked, a pending flag is recorded, and
 * the target-change override replays Invoke once a new target is connected.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace VelriRia.Behaviors
{
    public class FocusAction : TargetedTriggerAction<DependencyObject>
    {
        public bool Delayed { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
        }

        protected override void Invoke(object parameter)
        {
            if (this.Target is UIElement)
            {
                if (!((UIElement)this.Target).IsKeyboardFocusWithin)
                {
                    if (Delayed)
                    {
                        // Waits 100 ms on a thread-pool continuation, then goes back through the
                        // dispatcher because focus must be set on the UI thread.
                        Task.Delay(100).ContinueWith(_ =>
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                ((UIElement)Target).Focus();

                                Keyboard.Focus((UIElement)Target);
                            }));
                        });
                    }
                    else
                    {
                        ((UIElement)Target).Focus();

                        Keyboard.Focus((UIElement)Target);
                    }
                }
            }
            else
                _invokeOnConnect = true;
        }

        /// <summary>
        /// Set when Invoke ran before a usable target existed; it is cleared before the replay so
        /// the replay runs only once per pending request.
        /// </summary>
        private bool _invokeOnConnect;

        protected override void OnTargetChanged(DependencyObject oldTarget, DependencyObject newTarget)
        {
            base.OnTargetChanged(oldTarget, newTarget);
            if (_invokeOnConnect)
            {
                _invokeOnConnect = false;
                Invoke(null);
            }
        }
    }
}
