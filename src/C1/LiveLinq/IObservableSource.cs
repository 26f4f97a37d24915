using System;
using System.Collections.Generic;

namespace C1.LiveLinq
{
    /// <summary>
    /// A sequence that reports its changes: items added, removed, modified, or the whole sequence reset.
    /// </summary>
    /// <typeparam name="T">The type of the items.</typeparam>
    public interface IObservableSource<T> : IEnumerable<T>
    {
        /// <summary>
        /// Occurs when the sequence or one of its items has changed.
        /// </summary>
        event EventHandler<SourceChangeEventArgs<T>> Changed;

        /// <summary>
        /// Asks the source to report item ordinals in its change notices, if it can
        /// (see <see cref="SupportsItemOrdinals"/>).
        /// </summary>
        void EnableItemOrdinals();

        /// <summary>
        /// Gets a value indicating whether the source honors <see cref="EnableItemOrdinals"/>.
        /// </summary>
        bool SupportsItemOrdinals { get; }

        /// <summary>
        /// Gets a value indicating whether the deleted state of the items can be determined.
        /// </summary>
        bool IsDeletedStateAvailable { get; }

        /// <summary>
        /// Gets the method used for creating new items, or null if there is none.
        /// </summary>
        Func<T> CreateNew { get; }
    }
}
