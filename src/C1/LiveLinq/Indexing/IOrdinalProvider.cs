namespace C1.LiveLinq.Indexing
{
    /// <summary>
    /// A source that can tell the position of each of its items.
    /// </summary>
    internal interface IOrdinalProvider<T>
    {
        bool IsOrdinalAvailable { get; }

        int GetOrdinal(T item);
    }
}
