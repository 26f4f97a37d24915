namespace C1.LiveLinq.Indexing
{
    /// <summary>
    /// Tells whether an index or subindex was added (Primary) or removed (Secondary).
    /// </summary>
    internal enum ChoiceKind
    {
        Primary,
        Secondary
    }
}
