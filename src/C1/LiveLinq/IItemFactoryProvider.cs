namespace C1.LiveLinq
{
    /// <summary>
    /// Provides the factories that create new items of the sources of a view.
    /// </summary>
    public interface IItemFactoryProvider
    {
        /// <summary>Returns a factory of items of type <typeparamref name="T"/>, or null to keep the current one.</summary>
        ItemFactory<T> Provide<T>();
    }
}
