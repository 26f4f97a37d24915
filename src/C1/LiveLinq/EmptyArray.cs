namespace C1.LiveLinq
{
    using System.ComponentModel;
    using Utils;

    /// <summary>
    /// One zero-length array is shared per T. It holds nothing that could be mutated, so sharing it
    /// is harmless.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class EmptyArray<T>
    {
        // Summary:
        //     An empty array. Always returns the same reference.
        public static readonly T[] Instance = new T[0];
    }
}
