// Stand-in for the Prism library, which no registry here serves: only the members this program calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Prism.Events
{
    /// <summary>
    /// An event with a payload of type TPayload: Publish calls every live subscriber with it.
    /// A subscriber not kept alive is held by a weak reference and dropped once collected.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            var token = new SubscriptionToken(Unsubscribe);
            var subscription = new Subscription(token, action, threadOption, keepSubscriberReferenceAlive);
            lock (subscriptions)
                subscriptions.Add(subscription);
            return token;
        }

        private void Unsubscribe(SubscriptionToken token)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => s.Token == token);
        }

        public void Publish(TPayload payload)
        {
            var targets = new List<KeyValuePair<Action<TPayload>, ThreadOption>>();
            lock (subscriptions)
            {
                // Collected subscribers are pruned here, before anything is called.
                for (int i = subscriptions.Count - 1; i >= 0; i--)
                {
                    var action = subscriptions[i].GetAction();
                    if (action == null)
                        subscriptions.RemoveAt(i);
                    else
                        targets.Insert(0, new KeyValuePair<Action<TPayload>, ThreadOption>(action, subscriptions[i].ThreadOption));
                }
            }
            foreach (var target in targets)
            {
                var action = target.Key;
                switch (target.Value)
                {
                    // With no synchronization context, a UIThread subscriber falls through to the
                    // default case and is called at once on the publishing thread in this stub,
                    // whereas Prism throws InvalidOperationException already at Subscribe when the
                    // UIThread option is used without a context.
                    case ThreadOption.UIThread when SynchronizationContext != null:
                        SynchronizationContext.Post(_ => action(payload), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        ThreadPool.QueueUserWorkItem(_ => action(payload));
                        break;
                    default:
                        action(payload);
                        break;
                }
            }
        }

        private class Subscription
        {
            private readonly Action<TPayload> strongAction;
            private readonly WeakReference weakTarget;
            private readonly MethodInfo method;

            public Subscription(SubscriptionToken token, Action<TPayload> action, ThreadOption threadOption, bool keepAlive)
            {
                Token = token;
                ThreadOption = threadOption;
                if (keepAlive || action.Target == null)
                    strongAction = action;
                else
                {
                    weakTarget = new WeakReference(action.Target);
                    method = action.Method;
                }
            }

            public SubscriptionToken Token { get; }

            public ThreadOption ThreadOption { get; }

            /// <summary>The action to call, or null once its subscriber has been collected.</summary>
            public Action<TPayload> GetAction()
            {
                if (strongAction != null)
                    return strongAction;
                var target = weakTarget.Target;
                return target == null ? null : (Action<TPayload>)Delegate.CreateDelegate(typeof(Action<TPayload>), target, method);
            }
        }
    }
}
