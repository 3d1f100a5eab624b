// Stand-in for the Prism library, which no registry here serves: only the members this program calls.
using System;

namespace Prism.Events
{
    /// <summary>Names one subscription; disposing it unsubscribes.</summary>
    public sealed class SubscriptionToken : IDisposable
    {
        private Action<SubscriptionToken> unsubscribe;

        internal SubscriptionToken(Action<SubscriptionToken> unsubscribe)
        {
            this.unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            unsubscribe?.Invoke(this);
            unsubscribe = null;
        }
    }
}
