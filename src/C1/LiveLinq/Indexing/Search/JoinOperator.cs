namespace C1.LiveLinq.Indexing.Search
{
    /// <summary>
    /// The comparison that pairs the keys of the two sides of a join.
    /// </summary>
    public enum JoinOperator
    {
        /// <summary>Keys are equal.</summary>
        Equal,
        /// <summary>The key of the indexed item is less than that of the other item.</summary>
        Less,
        /// <summary>The key of the indexed item is less than or equal to that of the other item.</summary>
        LessOrEqual,
        /// <summary>The key of the indexed item is greater than that of the other item.</summary>
        Greater,
        /// <summary>The key of the indexed item is greater than or equal to that of the other item.</summary>
        GreaterOrEqual,
        /// <summary>An equality join; the same operator as <see cref="Equal"/>.</summary>
        Inner = Equal
    }
}
