namespace C1.LiveLinq
{
    /// <summary>
    /// What an indexing hint (<see cref="Hints.Indexed{T}(T, IndexingHintAction)"/>) asks for.
    /// </summary>
    public enum IndexingHintAction
    {
        /// <summary>Use an index, creating one when none exists; fail if no index can be used.</summary>
        Mandatory,
        /// <summary>Use an existing index; fail if there is none.</summary>
        UseExistingIndex,
        /// <summary>Use an index, creating one when none exists; fall back to a scan if no index can be used.</summary>
        Optional,
    }
}
