namespace C1.LiveLinq.Indexing
{
    /// <summary>
    /// A collection of index definitions that can drop one of them.
    /// </summary>
    internal interface IIndexRemover<T>
    {
        bool Remove(IndexDefinition<T> definition);
    }
}
