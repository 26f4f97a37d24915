using System.Collections.Generic;

namespace C1.LiveLinq
{
    /// <summary>
    /// A list that a <see cref="SortableListView{T0}"/> sorts, filters and searches for data binding.
    /// </summary>
    internal interface SortableView<T> : IEnumerable<T>
    {
    }
}
