namespace C1.LiveLinq
{
    /// <summary>
    /// The order in which a query or an index returns its elements.
    /// </summary>
    public enum Order
    {
        /// <summary>No particular order; the elements come in whatever order is cheapest.</summary>
        Unordered,
        /// <summary>Ascending order of the key.</summary>
        Ascending,
        /// <summary>Descending order of the key.</summary>
        Descending,
        /// <summary>Same as <see cref="Unordered"/>.</summary>
        None = Unordered,
        /// <summary>Same as <see cref="Unordered"/>.</summary>
        DontCare = Unordered,
        /// <summary>Same as <see cref="Unordered"/>.</summary>
        Undefined = Unordered,
        /// <summary>Same as <see cref="Unordered"/>.</summary>
        Unspecified = Unordered,
    }
}
