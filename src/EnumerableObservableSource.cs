using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using C1.LiveLinq;
using C1.LiveLinq.Utils;
using System.Diagnostics.CodeAnalysis;
using C1.LiveLinq.Indexing;

#pragma warning disable 67 // Unused events

/// <summary>
/// Wraps a sequence as an <see cref="IObservableSource{T}"/> that never raises change notifications.
/// </summary>
internal class EnumerableObservableSource<T0> : IObservableSource<T0>, IEnumerable<T0>
{
    /// <summary>
    /// The sequence is kept by reference and enumerated again on each call, so later changes to it
    /// are seen but never notified.
    /// </summary>
    private readonly IEnumerable<T0> source;

    public EnumerableObservableSource(System.Collections.Generic.IEnumerable<T0> source)
    {
        this.source = source;
    }

    public EnumerableObservableSource()
        : this(Enumerable.Empty<T0>())
    {
    }

    public IEnumerator<T0> GetEnumerator() { return source.GetEnumerator(); }
    IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

    /// <summary>
    /// Handlers are dropped on add, so subscribing keeps no reference to the subscriber.
    /// </summary>
    public event EventHandler<SourceChangeEventArgs<T0>> Changed { add { } remove { } }
    public void EnableItemOrdinals() { }

    /// <summary>
    /// Ordinals are reported as supported with nothing to enable, because the sequence never
    /// changes through this source.
    /// </summary>
    public bool SupportsItemOrdinals { get { return true; } }

    /// <summary>Indicating whether deleted items are available as as separate state
    /// (in which case they are not returned by GetEnumerator()). </summary>
    bool IObservableSource<T0>.IsDeletedStateAvailable { get { return DeletedStateHelper<T0>.IsDeletedStateAvailable(); } }

    /// <summary>
    /// A null factory means no new items can be created through this source.
    /// </summary>
    Func<T0> IObservableSource<T0>.CreateNew { get { return null; } }
}

#pragma warning restore 67 // Unused events
