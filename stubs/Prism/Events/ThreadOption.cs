// Stand-in for the Prism library, which no registry here serves: only the members this program calls.
namespace Prism.Events
{
    /// <summary>Where a subscriber is called when its event is published.</summary>
    public enum ThreadOption
    {
        /// <summary>At once, on the thread that publishes.</summary>
        PublisherThread,
        /// <summary>Queued to the UI thread (the thread that made the event aggregator).</summary>
        UIThread,
        /// <summary>On a thread-pool thread.</summary>
        BackgroundThread
    }
}
