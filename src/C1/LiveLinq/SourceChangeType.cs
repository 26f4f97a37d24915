namespace C1.LiveLinq
{
    /// <summary>
    /// The kind of change an observable source reports in <see cref="SourceChangeEventArgs{T}"/>.
    /// </summary>
    public enum SourceChangeType
    {
        /// <summary>An item was added.</summary>
        Add,
        /// <summary>An item was removed.</summary>
        Remove,
        /// <summary>A property of an item was changed.</summary>
        Modify,
        /// <summary>The source changed too much to be described item by item.</summary>
        Reset,
    }
}
