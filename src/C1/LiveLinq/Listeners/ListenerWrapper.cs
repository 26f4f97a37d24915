using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace C1.LiveLinq.Listeners
{
    /// <summary>
    /// Counts how often each item is started, so an item that sits in a collection more than once is
    /// watched by the inner listener once, and is released only when its last occurrence is stopped.
    /// </summary>
    internal class ListenerWrapper<T> : PropertyChangeListener<T>
    {
        private readonly PropertyChangeListener<T> inner;
        private readonly Dictionary<T, int> counts;

        internal ListenerWrapper(PropertyChangeListener<T> inner)
        {
            Argument.NotNull(inner, "inner");
            this.inner = inner;
            // Reference types are counted per instance, so items that only Equals each other are
            // still watched separately.
            this.counts = new Dictionary<T, int>(typeof(T).IsValueType ? EqualityComparer<T>.Default : new IdentityComparer());
            this.inner.PropertyChanged += this.OnPropertyChanged;
        }

        public override void StartListening(T item)
        {
            int count;
            this.counts.TryGetValue(item, out count);
            this.counts[item] = count + 1;

            if (count == 0)
            {
                this.inner.StartListening(item);
            }
        }

        public override void StopListening(T item)
        {
            int count;
            if (!this.counts.TryGetValue(item, out count))
            {
                return;
            }

            if (count > 1)
            {
                this.counts[item] = count - 1;
                return;
            }

            this.counts.Remove(item);
            this.inner.StopListening(item);
        }

        public override void Clear()
        {
            this.counts.Clear();
            this.inner.Clear();
        }

        public override IEnumerable<string> GetListeningProperties()
        {
            return this.inner.GetListeningProperties();
        }

        public override string ToString()
        {
            return this.inner.ToString();
        }

        private sealed class IdentityComparer : IEqualityComparer<T>
        {
            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
