// Stand-in for Microsoft.Xaml.Behaviors (Microsoft.Xaml.Behaviors.Wpf), which no registry here serves:
// only the members this program calls.
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>Runs its Actions when something happens on the element it is attached to.</summary>
    public abstract class TriggerBase : Animatable, IAttachedObject
    {
        private readonly Type associatedType;
        private DependencyObject associatedObject;
        // The actions are held as this trigger's own property value, so they share its inheritance
        // context (DataContext, bindings).
        private static readonly DependencyPropertyKey ActionsPropertyKey =
            DependencyProperty.RegisterReadOnly("Actions", typeof(TriggerActionCollection), typeof(TriggerBase),
                new FrameworkPropertyMetadata());

        private readonly TriggerActionCollection actions = new TriggerActionCollection();

        internal TriggerBase(Type associatedType)
        {
            this.associatedType = associatedType;
            SetValue(ActionsPropertyKey, actions);
        }

        public TriggerActionCollection Actions => actions;

        protected DependencyObject AssociatedObject
        {
            get { ReadPreamble(); return associatedObject; }
        }

        DependencyObject IAttachedObject.AssociatedObject => AssociatedObject;

        protected void InvokeActions(object parameter)
        {
            foreach (TriggerAction action in Actions)
                action.CallInvoke(parameter);
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
                return;
            if (associatedObject != null)
                throw new InvalidOperationException("A trigger can be attached to one object only.");
            if (dependencyObject != null && !associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException(
                    $"{GetType().Name} can be attached to a {associatedType.Name} only, not to a {dependencyObject.GetType().Name}.");
            WritePreamble();
            associatedObject = dependencyObject;
            WritePostscript();
            actions.Attach(dependencyObject);
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            WritePreamble();
            associatedObject = null;
            WritePostscript();
            actions.Detach();
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());

        protected override bool FreezeCore(bool isChecking) => false;
    }

    public abstract class TriggerBase<T> : TriggerBase where T : DependencyObject
    {
        protected TriggerBase() : base(typeof(T)) { }

        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>Runs its actions whenever the associated element raises the event named EventName.</summary>
    public class EventTrigger : TriggerBase<DependencyObject>
    {
        private string eventName = "Loaded";
        private EventInfo hookedEvent;
        private Delegate handler;

        /// <summary>
        /// EventName is a plain property in this stub, so it cannot take a binding, style or
        /// animation; in Microsoft.Xaml.Behaviors it is a dependency property (EventNameProperty).
        /// </summary>
        public string EventName
        {
            get => eventName;
            set
            {
                if (value == eventName) return;
                UnhookEvent();
                eventName = value;
                HookEvent();
            }
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            HookEvent();
        }

        protected override void OnDetaching()
        {
            UnhookEvent();
            base.OnDetaching();
        }

        private void HookEvent()
        {
            var source = AssociatedObject;
            if (source == null || string.IsNullOrEmpty(eventName))
                return;
            var eventInfo = source.GetType().GetEvent(eventName);
            if (eventInfo == null)
                throw new ArgumentException($"{source.GetType().Name} has no event named {eventName}.");
            // Any handler type whose arguments derive from EventArgs binds to OnEvent by contravariance.
            var method = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic);
            handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, method);
            eventInfo.AddEventHandler(source, handler);
            hookedEvent = eventInfo;
        }

        private void UnhookEvent()
        {
            if (hookedEvent != null && AssociatedObject != null)
                hookedEvent.RemoveEventHandler(AssociatedObject, handler);
            hookedEvent = null;
            handler = null;
        }

        private void OnEvent(object sender, EventArgs eventArgs)
        {
            InvokeActions(eventArgs);
        }
    }

    /// <summary>Something done when a trigger fires.</summary>
    public abstract class TriggerAction : Animatable, IAttachedObject
    {
        private readonly Type associatedType;
        private DependencyObject associatedObject;

        internal TriggerAction(Type associatedType)
        {
            this.associatedType = associatedType;
        }

        protected DependencyObject AssociatedObject
        {
            get { ReadPreamble(); return associatedObject; }
        }

        DependencyObject IAttachedObject.AssociatedObject => AssociatedObject;

        /// <summary>
        /// Every action runs whenever its trigger fires in this stub; in Microsoft.Xaml.Behaviors,
        /// CallInvoke runs Invoke only while the action's IsEnabled property is true.
        /// </summary>
        internal void CallInvoke(object parameter) => Invoke(parameter);

        protected abstract void Invoke(object parameter);

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
                return;
            if (associatedObject != null)
                throw new InvalidOperationException("An action can be attached to one object only.");
            if (dependencyObject != null && !associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException(
                    $"{GetType().Name} can be attached to a {associatedType.Name} only, not to a {dependencyObject.GetType().Name}.");
            WritePreamble();
            associatedObject = dependencyObject;
            WritePostscript();
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            WritePreamble();
            associatedObject = null;
            WritePostscript();
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());

        protected override bool FreezeCore(bool isChecking) => false;
    }

    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected TriggerAction() : base(typeof(T)) { }

        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>
    /// An action that works on a Target: the element named TargetName, looked up from the associated
    /// element's name scope (again when that element loads, if not found before), else the associated
    /// element itself.
    /// </summary>
    public abstract class TargetedTriggerAction<T> : TriggerAction<DependencyObject> where T : class
    {
        public static readonly DependencyProperty TargetNameProperty =
            DependencyProperty.Register("TargetName", typeof(string), typeof(TargetedTriggerAction<T>),
                new PropertyMetadata(null, (d, e) => ((TargetedTriggerAction<T>)d).UpdateTarget()));

        private T target;

        public string TargetName
        {
            get { return (string)GetValue(TargetNameProperty); }
            set { SetValue(TargetNameProperty, value); }
        }

        protected T Target => target;

        protected virtual void OnTargetChanged(T oldTarget, T newTarget) { }

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject is FrameworkElement element)
                element.Loaded += AssociatedElement_Loaded;
            UpdateTarget();
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject is FrameworkElement element)
                element.Loaded -= AssociatedElement_Loaded;
            base.OnDetaching();
            SetTarget(null);
        }

        private void AssociatedElement_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateTarget();
        }

        private void UpdateTarget()
        {
            var associated = AssociatedObject;
            if (associated == null)
                return;
            object found;
            if (string.IsNullOrEmpty(TargetName))
                found = associated;
            else if (associated is FrameworkElement element)
                found = element.FindName(TargetName);
            else if (associated is FrameworkContentElement contentElement)
                found = contentElement.FindName(TargetName);
            else
                found = null;
            // A found object that is not a T silently becomes a null Target in this stub;
            // Microsoft.Xaml.Behaviors throws InvalidOperationException when the target's type
            // does not meet the action's type constraint.
            SetTarget(found as T);
        }

        private void SetTarget(T newTarget)
        {
            if (ReferenceEquals(newTarget, target))
                return;
            var oldTarget = target;
            target = newTarget;
            OnTargetChanged(oldTarget, newTarget);
        }
    }
}
