/*
 * Keeps a list of change handlers, each wrapped in a ChangeHandlerRef, and calls them all with one
 * fixed sender when Trigger runs. Add with a delegate builds the ref and returns it, so the caller
 * can later pass it to Remove or Dispose it. Disposing a ref clears its delegate and sets
 * Disposed. Trigger then skips that ref, and the collection's AlternativeCollectionPredicate
 * selects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq.DataStructures;
using C1.LiveLinq.Threading;
using System.ComponentModel;

namespace C1.LiveLinq.LiveViews
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class WeakChangeEvent<TEventData>
    {
        private readonly object sender;
        /// <summary>
        /// Collect runs before the count, so the answer reflects the collection's own pruning pass
        /// and not a stale count.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                this.changedHandlers.Collect();
                return this.changedHandlers.Count == 0;
            }
        }

        private readonly WeakCollection<ChangeHandlerRef<TEventData>> changedHandlers = new WeakCollection<ChangeHandlerRef<TEventData>>
        {
            AlternativeCollectionPredicate = p => p.Disposed
        };
        public WeakChangeEvent(object sender)
        {
            this.sender = sender;
        }

        public void Add(ChangeHandlerRef<TEventData> handler)
        {
            this.changedHandlers.Add(handler);
        }
        public ChangeHandlerRef<TEventData> Add(ChangeHandler<TEventData> changedHandler)
        {
            var result = new ChangeHandlerRef<TEventData> { Changed = changedHandler };
            Add(result);
            return result;
        }
        public bool Remove(ChangeHandlerRef<TEventData> handler)
        {
            return this.changedHandlers.Remove(handler);
        }

        /// <summary>
        /// With no handlers, nothing is handed to the trampoline. Otherwise the loop runs through
        /// Trampoline.Current.EnsureRunning.
        /// </summary>
        public void Trigger(TEventData data)
        {
            if (this.changedHandlers.Count == 0)
            {
                return;
            }
            Trampoline.Current.EnsureRunning(() =>
            {
                // The loop walks a ToArray copy, so a handler that adds or removes handlers during
                // the call does not change the pass under way.
                foreach (var registered in this.changedHandlers.ToArray())
                {
                    if (registered == null || registered.Disposed)
                    {
                        continue;
                    }
                    // Changed is read once into a local, so the null check and the call see the
                    // same delegate.
                    var changed = registered.Changed;
                    if (changed != null)
                    {
                        changed.Invoke(this.sender, data);
                    }
                }
            });
        }
    }
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class ChangeHandlerRef<TEventData> : IDisposable
    {
        public ChangeHandler<TEventData> Changed;
        public bool Disposed;
        public void Dispose()
        {
            // IMPORTANT: disposed handlers MUST NOT be triggered
            Changed = null;
            Disposed = true;
        }
    }
}
