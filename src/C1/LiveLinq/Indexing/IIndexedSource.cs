using System.Collections.Generic;

namespace C1.LiveLinq.Indexing
{
    /// <summary>
    /// A sequence whose items can be searched through the indexes it keeps.
    /// </summary>
    /// <typeparam name="T">The type of the items.</typeparam>
    public interface IIndexedSource<T> : IEnumerable<T>
    {
        /// <summary>
        /// Gets the indexes of this source.
        /// </summary>
        ScannerCollection<T> Indexes { get; }
    }
}
