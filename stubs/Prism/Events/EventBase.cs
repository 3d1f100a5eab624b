// Stand-in for the Prism library, which no registry here serves: only the members this program calls.
using System.Threading;

namespace Prism.Events
{
    /// <summary>
    /// Base of the events an aggregator hands out. The aggregator gives each event the UI
    /// thread's context, where UIThread subscribers are called.
    /// </summary>
    public abstract class EventBase
    {
        public SynchronizationContext SynchronizationContext { get; set; }
    }
}
