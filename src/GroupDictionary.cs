using System.Collections.Generic;
using C1.LiveLinq.DataStructures;

/// <summary>
/// A sorted dictionary kept as a red-black tree of <see cref="GroupEntry{TKey,TValue}"/> nodes,
/// so its entries can be walked in key order and merged with other trees.
/// </summary>
internal class GroupDictionary<TKey, TValue> : IndexQueryBase2<TKey, TValue>
{
    public GroupDictionary()
        : this(Comparer<TKey>.Default)
    {
    }

    public GroupDictionary(IComparer<TKey> comparer)
        : base(comparer)
    {
    }

    /// <summary>
    /// Returns the entry of the key, adding one with a default value when there is none.
    /// </summary>
    public RBNodeBase<TKey> GetOrAdd(TKey key)
    {
        bool created;
        return FindOrCreateChildNode(key, out created);
    }
}
