using System.Collections.Generic;

namespace C1.LiveLinq.Listeners.Weak
{
    /// <summary>
    /// Subscribes to an event of any number of sources. The sources reach the listener only through a
    /// weak reference, so a subscription does not keep the listener (nor its owner) alive; the owner
    /// keeps the listener alive for as long as it wants the events.
    /// </summary>
    internal abstract class WeakListener<TSource>
    {
        private readonly List<TSource> sources = new List<TSource>();

        /// <summary>
        /// Subscribes to the event of the given source.
        /// </summary>
        public void StartListening(TSource source)
        {
            Attach(source);
            this.sources.Add(source);
        }

        /// <summary>
        /// Unsubscribes from the event of the given source; a source never started is ignored.
        /// </summary>
        public void StopListening(TSource source)
        {
            if (this.sources.Remove(source))
            {
                Detach(source);
            }
        }

        /// <summary>
        /// Unsubscribes from every source.
        /// </summary>
        public void Clear()
        {
            var all = this.sources.ToArray();
            this.sources.Clear();

            foreach (var source in all)
            {
                Detach(source);
            }
        }

        protected abstract void Attach(TSource source);

        protected abstract void Detach(TSource source);
    }
}
