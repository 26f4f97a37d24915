using System.Collections.Generic;

namespace C1.LiveLinq
{
    /// <summary>
    /// A read-only collection over a sequence that enumerates the sequence once and gives the cached
    /// elements on later enumerations.
    /// </summary>
    public interface ICachingEnumerable<T> : ICollection<T>
    {
        /// <summary>Drops the cached elements, so the next enumeration reads the source again.</summary>
        void InvalidateCache();
    }
}
