using C1.LiveLinq.DataStructures;

/// <summary>
/// A tree node that keeps one value under its key.
/// </summary>
internal class GroupEntry<TKey, TValue> : RBNodeBase<TKey>
{
    public GroupEntry(TKey key, TValue value)
        : base(key)
    {
        Value = value;
    }

    public TValue Value { get; set; }

    public override void CopyFrom(RBNodeBase<TKey> source)
    {
        base.CopyFrom(source);
        Value = ((GroupEntry<TKey, TValue>)source).Value;
    }
}
