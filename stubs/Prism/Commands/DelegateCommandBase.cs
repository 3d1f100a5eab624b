// Stand-in for the Prism library, which no registry here serves: only the members this program calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// An ICommand that runs a delegate. CanExecuteChanged is raised by RaiseCanExecuteChanged and
    /// whenever an observed property changes; it is raised on the thread that built the command.
    /// </summary>
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext synchronizationContext;
        private readonly Thread thread;
        private readonly List<PropertyObserver> observers = new List<PropertyObserver>();

        protected DelegateCommandBase()
        {
            synchronizationContext = SynchronizationContext.Current;
            thread = Thread.CurrentThread;
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            OnCanExecuteChanged();
        }

        protected virtual void OnCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null)
                return;
            if (synchronizationContext != null && thread != Thread.CurrentThread)
                synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);

        void ICommand.Execute(object parameter) => Execute(parameter);

        protected abstract bool CanExecute(object parameter);

        protected abstract void Execute(object parameter);

        /// <summary>
        /// Raises CanExecuteChanged whenever the property at the end of the chain changes, or any
        /// property on the way to it (for () => A.B, both A on its owner and B on A).
        /// </summary>
        protected void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
        {
            var names = new Stack<string>();
            Expression expression = propertyExpression.Body;
            if (expression is UnaryExpression unary)
                expression = unary.Operand;
            object owner = null;
            while (expression is MemberExpression member)
            {
                names.Push(member.Member.Name);
                if (member.Expression is ConstantExpression constant)
                {
                    owner = constant.Value;
                    break;
                }
                expression = member.Expression;
            }
            if (owner == null || names.Count == 0)
                throw new ArgumentException("The expression must be a property chain on an object, such as () => Property.", nameof(propertyExpression));

            // A chain read through a captured closure starts at the closure's field: its value is
            // the object that owns the first observed property.
            if (owner.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false) && names.Count > 1)
                owner = owner.GetType().GetField(names.Pop()).GetValue(owner);
            observers.Add(new PropertyObserver(owner, names.ToArray(), 0, RaiseCanExecuteChanged));
        }

        /// <summary>
        /// Watches one property of one object, and for a chain also the rest of the chain on that
        /// property's current value, re-attaching when the value changes.
        /// </summary>
        private class PropertyObserver
        {
            private readonly string[] names;
            private readonly int index;
            private readonly Action onChanged;
            private readonly INotifyPropertyChanged source;
            private PropertyObserver next;

            public PropertyObserver(object owner, string[] names, int index, Action onChanged)
            {
                this.names = names;
                this.index = index;
                this.onChanged = onChanged;
                source = owner as INotifyPropertyChanged;
                if (source != null)
                    source.PropertyChanged += OnPropertyChanged;
                AttachNext();
            }

            private void AttachNext()
            {
                next?.Detach();
                next = null;
                if (index + 1 >= names.Length || source == null)
                    return;
                var property = source.GetType().GetProperty(names[index], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var value = property?.GetValue(source);
                if (value != null)
                    next = new PropertyObserver(value, names, index + 1, onChanged);
            }

            private void Detach()
            {
                next?.Detach();
                if (source != null)
                    source.PropertyChanged -= OnPropertyChanged;
            }

            private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == names[index])
                {
                    AttachNext();
                    onChanged();
                }
            }
        }
    }
}
